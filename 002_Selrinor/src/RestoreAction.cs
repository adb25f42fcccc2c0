/*
 * Kinds of restore operation, numbered explicitly from 1 to 3.
 */
namespace Selrinor {
    public enum RestoreAction {
        RestoreTree = 1,
        RestoreNode = 2,
        ApplyTree = 3
    }
}
