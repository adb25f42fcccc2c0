/*
 * Pairs a name with a Tree in a holder whose two values are set once in the constructor and
 * exposed read-only.
 */
namespace Selrinor {
    public class NamedTree {
        private string name;
        private Tree tree;
        
        public NamedTree(string theName, Tree theTree) {
            this.name = theName;
            this.tree = theTree;
        }
        
        public string Name {
            get {
                return this.name;
            }
        }
        public Tree Tree {
            get {
                return this.tree;
            }
        }
    }
}
