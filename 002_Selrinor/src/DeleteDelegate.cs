/*
 * Declares progress callbacks around deleting a known total of items.
 */
namespace Selrinor
{
    public interface DeleteDelegate
    {
        bool WillDelete(long total, ref FError error);
        bool DidDelete(long count, long total, ref FError error);
        void DidFinishDeleting(long total);
    }
}
