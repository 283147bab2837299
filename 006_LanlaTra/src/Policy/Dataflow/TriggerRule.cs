using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using DalteNo.Model;
using DalteNo.Utilities;
using DalteNo.Policy.Dataflow;

namespace LanlaTra.Policy.Dataflow
{
    /// <summary>
    /// Assessment rule built from a policy trigger event; its source description lists the
    /// zero-based parameter slots that the parameter patterns check.
    /// </summary>
    public class TriggerRule : Rule, IAssessRuleInfo
    {
        public string InstanceOfClassName;

        public TriggerRule(string name, CommonRuleDetails ruleDetails, StackDenylist denyList)
            : base(name, RuleType.Assessment, ruleDetails)
        {
            StackDenyList = denyList;
            // Computed here while Parameters is still unset, so it starts as "O";
            // AddParamsPatternToRule recomputes it once parameters are parsed.
            AssessSourceDescription = GetSourceDescription();
        }

        /// <summary>
        /// Policy indexes are one-based and the description is zero-based, so index 1 gives "P0"
        /// and indexes 2 and 3 give "P1,P2". More than three parameters are joined without the "P"
        /// prefix, for example "0,1,2,3".
        /// </summary>
        private string GetSourceDescription()
        {
            // With no parameter patterns the source is reported as "O" rather than a parameter.
            if (Parameters == null || Parameters.Length == 0)
            {
                return "O";
            }

            if (Parameters.Length == 1)
            {
                if (Parameters[0].ParameterIndex == 1) return "P0";
                return String.Format("P{0}", Parameters[0].ParameterIndex - 1);
            }

            if (Parameters.Length == 2)
            {
                return String.Format("P{0},P{1}", Parameters[0].ParameterIndex - 1, Parameters[1].ParameterIndex - 1);
            }

            if (Parameters.Length == 3)
            {
                return String.Format("P{0},P{1},P{2}", Parameters[0].ParameterIndex - 1, Parameters[1].ParameterIndex - 1,
                    Parameters[2].ParameterIndex - 1);
            }

            return String.Join(",",Parameters.Select(p => Convert.ToString(p.ParameterIndex - 1)).ToArray());
        }

        /// <summary>
        /// Must be called after Parameters changes, because the description is a stored copy and
        /// does not follow the array.
        /// </summary>
        public void SetSourceDescription()
        {
            AssessSourceDescription = GetSourceDescription();
        }

        public ObjectPattern ThisObject { get; set; }

        public ObjectPattern[] Parameters { get; set; }

        public ObjectPattern ReturnObject { get; set; }

        public bool PerformPreMatchSubstring { get; set; }

        public PatternConnector Connector { get; set; }

        public StackDenylist StackDenyList { get; set; }

        public bool RequiresSystemWebHeaderCheckingDisabled { get; set; }

        #region IAssessRuleInfo Impl

        public SensorEventType AssessEventType => SensorEventType.TRIGGER;

        public string AssessEventTypeDescription => "TRIGGER";

        public string AssessSourceDescription { get; private set; }

        public string AssessTargetDescription => null;

        #endregion

        #region Action Impl

        public override string ActionCategory => "TriggerRule";

        #endregion Action Impl

        /// <summary>
        /// The "method" child must exist, since its details and className feed the rule. The object
        /// and return patterns stay null when their nodes are absent.
        /// </summary>
        public static TriggerRule CreateFromXml(string name, StackDenylist denyList, XmlNode eventNode)
        {
            XmlNode methodNode = eventNode.SelectSingleNode("method");
            var ruleDetails = CommonRuleDetails.CreateFromXml(methodNode);
            var rule = new TriggerRule(name, ruleDetails, denyList)
            {
                PerformPreMatchSubstring = XmlUtils.GetBoolAttribute(eventNode, "performPreMatchSubstring", false),
                InstanceOfClassName = XmlUtils.GetAttributeValue(methodNode, "className"),
                ThisObject = CreateObjectPattern(eventNode.SelectSingleNode("object"), name),
                ReturnObject = CreateObjectPattern(eventNode.SelectSingleNode("return"), name),
                RequiresSystemWebHeaderCheckingDisabled = IsSystemWebHeaderInjectionRule(ruleDetails.MethodSignature)
            };

            // Runs after construction because it replaces Parameters and has to refresh the source
            // description.
            AddParamsPatternToRule(rule,eventNode);
            return rule;
        }

        /// <summary>
        /// Parses and adds the params pattern to the rule's params pattern list
        /// 
        /// it is named params because that's the name used in the policy.
        /// </summary>
        /// <param name="rule">Instance of the rule we are parsing for</param>
        /// <param name="eventNode">event node containing the params node</param>
        private static void AddParamsPatternToRule(TriggerRule rule, XmlNode eventNode)
        {
            XmlNode paramsNode = eventNode.SelectSingleNode("params");
            if (paramsNode != null)
            {
                // A missing connector attribute leaves Connector at its default. Any value other
                // than "or" selects the And connector.
                var connectorAttr = paramsNode.Attributes["connector"];
                if (connectorAttr != null)
                {
                    if(connectorAttr.Value == "or")
                        rule.Connector = PatternConnector.OrConnector;
                    else
                        rule.Connector = PatternConnector.AndConnector;
                }

                var parameterList = new List<ObjectPattern>();

                // Each param must carry a numeric "index" attribute. A missing attribute throws on
                // .Value, and a non-numeric value makes int.Parse throw, which aborts the whole
                // rule.
                foreach (XmlNode parameterNode in paramsNode.SelectNodes("param"))
                {
                    var parameterPattern = CreateObjectPattern(parameterNode, rule.Name);

                    string parameterIndexString = parameterNode.Attributes["index"].Value;
                    parameterPattern.ParameterIndex = int.Parse(parameterIndexString);

                    parameterList.Add(parameterPattern);
                }
                // A params node with no param children still yields an empty array, which gives
                // the "O" description.
                rule.Parameters = parameterList.ToArray();
                rule.SetSourceDescription();
            }
        }

        private static ObjectPattern CreateObjectPattern(XmlNode node, string ruleName)
        {
            // An absent node yields no pattern at all, not an empty pattern.
            if (node == null) return null;

            List<string> requiredTags = CreateTagList(node, "required-tags", ruleName);
            List<string> disallowedTags = CreateTagList(node, "disallowed-tags", ruleName);

            // Every boolean flag defaults to false, and each regex is null when its attribute is
            // missing.
            var objPattern = new ObjectPattern
            {
                RequiredTags = requiredTags.ToArray(),
                DisallowedTags = disallowedTags.ToArray(),
                RequiresTracked = XmlUtils.GetBoolAttribute(node, "tracked", false),
                StartsWithTaint = XmlUtils.GetBoolAttribute(node, "startsWithTaint", false),
                RequiresTaintBeforeQs = XmlUtils.GetBoolAttribute(node, "requiresTaintBeforeQs", false),
                UnsafeStart = GetRegex(node, "unsafeStart"),
                GoodValueRegex = GetRegex(node, "good-value-regex")
        };

            return objPattern;
        }

        /// <summary>
        /// Adds some hard coded data flow tags and any required or disallowed tags from the policy
        /// </summary>
        /// <param name="node">pattern node from xml</param>
        /// <param name="attributeName">attribute to get from the node i.e required-tags or disallowed-tags</param>
        /// <param name="ruleName">name of the rule this pattern belongs to, used to determine if this is a data flow analysis rule</param>
        /// <returns></returns>
        private static List<string> CreateTagList(XmlNode node, string attributeName, string ruleName)
        {
            var tagList = new List<string>();

            // For the data-flow rules named below, values tagged custom-validated, or with this
            // rule's own custom-encoded or custom-validated tag, are disallowed even when the
            // policy lists none. For "sql-injection" that adds "custom-encoded-sql-injection".
            if (IsDataFlowRule(ruleName) && attributeName == "disallowed-tags")
            {
                tagList.Add("custom-validated");
                tagList.Add("custom-encoded-" + ruleName);
                tagList.Add("custom-validated-" + ruleName);
            }

            string[] tags = EventTags.CreateTagListFromXml(node, attributeName);

            if (tags != null && tags.Length > 0)
            {
                tagList.AddRange(tags);
            }

            return tagList;
        }

        /// <summary>
        /// checks if the rule is a data flow rule based on name.  Could have probably used rule_id but
        /// far too late to have major changes in the policy
        /// </summary>
        /// <param name="ruleName"></param>
        /// <returns></returns>
        private static bool IsDataFlowRule(string ruleName)
        {
            // The match is exact and case-sensitive against the rule name, so a renamed rule in
            // the policy silently loses the extra disallowed tags.
            switch (ruleName)
            {
                case "cmd-injection":
                case "header-injection":
                case "ldap-injection":
                case "log-injection":
                case "nosql-injection":
                case "path-traversal":
                case "reflected-xss":
                case "reflection-injection":
                case "ssrf":
                case "smtp-injection":
                case "sql-injection":
                case "stored-xss":
                case "trust-boundary-violation":
                case "unsafe-code-execution":
                case "untrusted-deserialization":
                case "unvalidated-forward":
                case "unvalidated-redirect":
                case "xpath-injection":
                case "xxe": return true;
                default: return false;
            }
        }

        /// <summary>
        /// gets a regex if it exists, if it does not;
        /// returns null
        /// </summary>
        /// <param name="paramNode"></param>
        /// <param name="attributeName"></param>
        /// <returns></returns>
        private static Regex GetRegex(XmlNode paramNode, string attributeName)
        {
            if (paramNode.Attributes != null)
            {
                XmlAttribute safeStart = paramNode.Attributes[attributeName];

                if (safeStart != null)
                    return new Regex(safeStart.Value, RegexOptions.IgnoreCase | RegexOptions.Compiled);
            }

            return null;
        }

        /// <summary>
        /// System Web object related header checking is enabled by default,
        /// if this method returns true, we know we need to disable it to correctly find matches
        /// </summary>
        /// <param name="methodSignature">full method signature of the rule</param>
        /// <returns>true if we need to disable header checking for the rule</returns>
        private static bool IsSystemWebHeaderInjectionRule(string methodSignature)
        {
            // The signature must match exactly, including spacing and the parameter type names.
            switch (methodSignature)
            {
                case "void System.Web.HttpResponse.AddHeader(System.String,System.String)":
                case "void System.Web.HttpResponse.AppendHeader(System.String,System.String)":
                case "void System.Web.HttpHeaderCollection.Add(System.String,System.String)":
                case "void System.Web.HttpHeaderCollection.Set(System.String,System.String)":
                    return true;
                default:
                    return false;
            }
        }
    }
}
