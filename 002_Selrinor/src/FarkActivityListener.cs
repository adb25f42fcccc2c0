/*
 * Declares a single callback that receives a Fark activity description string.
 */
namespace Selrinor
{
    public interface FarkActivityListener
    {
        void FarkActivity(string theActivity);
    }
}
