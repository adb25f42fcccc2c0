/*
 * Holds one lifecycle rule (id, key prefix, status and storage-class transitions) and renders it
 * as a <Rule> XML fragment in the layout of an S3 lifecycle configuration. Each
 * LifecycleTransition's own ToXML output is nested after the status.
 */
using System.Collections.Generic;
using System.Text;

namespace Selrinor {
    public class LifecycleRule {
        private string ruleId;
        private string prefix;
        private string status;
        private List<LifecycleTransition> transitions;

        /// <summary>
        /// Keeps the caller's list reference rather than a copy, so later changes to that list show
        /// up in Transitions and ToXML.
        /// </summary>
        public LifecycleRule(string theRuleId, string thePrefix, string theStatus, List<LifecycleTransition> theTransitions) {
            ruleId = theRuleId;
            prefix = thePrefix;
            status = theStatus;
            transitions = theTransitions;
        }
        
        public string RuleId {
            get {
                return ruleId;
            }
        }
        
        public string Prefix {
            get {
                return prefix;
            }
        }
        
        public string Status {
            get {
                return status;
            }
        }
        
        public List<LifecycleTransition> Transitions {
            get {
                return transitions;
            }
        }
        
        /// <summary>
        /// Values are appended exactly as stored, and transitions follow in list order. For
        /// example, id r1, prefix logs/, status Enabled and no transitions give
        /// &lt;Rule&gt;&lt;ID&gt;r1&lt;/ID&gt;&lt;Prefix&gt;logs/&lt;/Prefix&gt;&lt;Status&gt;Enabled&lt;/Status&gt;&lt;/Rule&gt;.
        /// A null transition list throws in the loop.
        /// </summary>
        public string ToXML() {
            StringBuilder sb = new StringBuilder();
            sb.Append("<Rule>");
            sb.Append("<ID>");
            sb.Append(ruleId);
            sb.Append("</ID>");
            sb.Append("<Prefix>");
            sb.Append(prefix);
            sb.Append("</Prefix>");
            sb.Append("<Status>");
            sb.Append(status);
            sb.Append("</Status>");
            foreach (LifecycleTransition transition in transitions) {
                sb.Append(transition.ToXML());
            }
            sb.Append("</Rule>");
            return sb.ToString();
        }
    }
}
