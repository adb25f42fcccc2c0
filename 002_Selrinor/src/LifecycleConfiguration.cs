/*
 * Parses a lifecycle configuration XML document into a list of rules, each with an ID, prefix,
 * status and a list of storage-class transitions, and turns the list back into XML.
 * NewLifecycleConfiguration builds an instance and runs Init on it; Init returns null and sets
 * error when the XML does not load or a rule lacks an expected element. After parsing, rules can
 * be looked up by prefix, added or removed before ToXML writes them out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using log4net;
using System.Reflection;

namespace Selrinor
{
    public class LifecycleConfiguration
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static LifecycleConfiguration NewLifecycleConfiguration(byte[] theData, ref FError error)
        {
            return new LifecycleConfiguration().Init(theData, ref error);
        }

        private List<LifecycleRule> rules = new List<LifecycleRule>();

        public LifecycleConfiguration()
        {
        }

        public LifecycleConfiguration Init(Byte[] data, ref FError error)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities named in the input are not fetched.
            doc.XmlResolver = null;
            try
            {
                using (MemoryStream ms = new MemoryStream(data))
                {
                    doc.Load(ms);
                }
            }
            catch (Exception e)
            {
                log.Debug("exception parsing LifecycleConfiguration: " + e.ToString());
                error = new FError(S3Service.GetErrorDomain(), -1, "error parsing LifecycleConfiguration XML: " + e.Message);
                return null;
            }
            try
            {
                XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                nsmgr.AddNamespace("a", "http://s3.amazonaws.com/doc/2006-03-01/");
                // Only Rule elements under a LifecycleConfiguration element in the namespace bound
                // to prefix a are selected; elements outside that namespace match nothing and give
                // an empty rule list.
                foreach (XmlNode xRule in doc.SelectNodes("//a:LifecycleConfiguration/a:Rule", nsmgr))
                {
                    List<LifecycleTransition> transitions = new List<LifecycleTransition>();
                    for (int i = 0; i < xRule.ChildNodes.Count; ++i)
                    {
                        XmlNode xRsChild = xRule.ChildNodes[i];
                        // Children are matched by qualified name, so only unprefixed Transition
                        // elements count and every other child is skipped here.
                        if (xRsChild.Name.Equals("Transition"))
                        {
                            // A Transition without Days or StorageClass throws a
                            // NullReferenceException, and non-numeric Days throws from int.Parse;
                            // both end in the catch below.
                            string xDays = xRsChild["Days"].InnerText;
                            LifecycleTransition transition = new LifecycleTransition(xRsChild["StorageClass"].InnerText,
                                                                                int.Parse(xDays));
                            transitions.Add(transition);
                        }
                    }
                    // The ID, Prefix and Status children must all be present; otherwise the rule
                    // fails the same way and the whole configuration returns null.
                    string id = xRule["ID"].InnerText;
                    string prefix = xRule["Prefix"].InnerText;
                    string status = xRule["Status"].InnerText;
                    LifecycleRule rule = new LifecycleRule(id, prefix, status, transitions);
                    rules.Add(rule);
                }
            }
            catch (Exception e)
            {
                log.Debug("exception initializing LifecycleConfiguration: " + e.ToString());
                error = new FError(S3Service.GetErrorDomain(), -1, "error initializing LifecycleConfiguration: " + e.Message);
                return null;
            }
            return this;
        }

        public LifecycleRule GetRuleWithPrefix(string thePrefix)
        {
            foreach (LifecycleRule rule in rules)
            {
                // The first rule whose prefix matches exactly wins; null means no rule has that
                // prefix.
                if (rule.Prefix.Equals(thePrefix))
                {
                    return rule;
                }
            }
            return null;
        }

        public int RuleCount
        {
            get { return rules.Count; }
        }

        public void AddRule(LifecycleRule theRule)
        {
            rules.Add(theRule);
        }

        public void RemoveRule(LifecycleRule theRule)
        {
            rules.Remove(theRule);
        }

        public string ToXML()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<LifecycleConfiguration>");
            foreach (LifecycleRule rule in rules)
            {
                sb.Append(rule.ToXML());
            }
            sb.Append("</LifecycleConfiguration>");
            return sb.ToString();
        }
    }
}
