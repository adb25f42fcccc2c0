/*
 * Base for property-list nodes; GetNodeType reports which kind a node is.
 */
namespace Selrinor {
    public interface PListNode {
        PListNodeType GetNodeType();
    }
}
