/*
 * Each kind is a distinct power of two, so values can combine as bit flags.
 */
namespace Selrinor {
    public enum PListNodeType {
        PLN_INTEGER = 1,
        PLN_STRING = 2,
        PLN_BOOLEAN = 4,
        PLN_REAL = 8,
        PLN_ARRAY = 16,
        PLN_DICT = 32
    }
}
