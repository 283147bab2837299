/*
 * Describes method-call trigger rules whose receiver, parameters and return value are matched by
 * ObjectPattern instances built from an XML event node. CreateFromXml reads operation, details and
 * class name from the child "method" node and builds patterns for "object" and "return".
 * AddParamsPatternToRule then fills Parameters and refreshes the source description. The
 * constructor runs before Parameters is assigned, so AssessSourceDescription must be recomputed
 * through SetSourceDescription whenever Parameters changes. For rule names in a fixed data-flow
 * list, disallowed tags are prefixed with "custom-validated" and rule-specific custom-encoded and
 * custom-validated tags.
 */
namespace LanlaTra.Policy.Dataflow
{
    using System;
    using System.Linq;
    using System.Xml;
    using Common.Model;
    using Common.Policy;
    using Common.Policy.Dataflow;
    using Common.TeamServerMessages.Finding.Event;
    using Common.Utilities;
    using System.Text.RegularExpressions;
    using System.Collections.Generic;

    public class TriggerRule : Rule, IAssessRuleInfo
    {
        public string InstanceOfClassName { get; set; }

        public ObjectPattern ThisObject { get; set; }

        public ObjectPattern[] Parameters { get; set; }

        public ObjectPattern ReturnObject { get; set; }

        public bool PerformPreMatchSubstring { get; set; }

        public PatternConnector Connector { get; set; }

        public StackDenylist StackDenyList { get; set; }

        /// <summary>
        /// True only when the method signature is one of four System.Web header-setting methods.
        /// </summary>
        public bool RequiresSystemWebHeaderCheckingDisabled { get; set; }

        #region Assessment properties
        public SensorEventType AssessEventType => SensorEventType.METHOD;
        public string AssessEventTypeDescription => "TRIGGER";
        public string AssessSourceDescription { get; private set; }
        public string AssessTargetDescription => null;

        #endregion

        public override string ActionCategory => "TriggerRule";

        public OperationType Operation { get; }

        public TriggerRule(string name, CommonRuleDetails ruleDetails, StackDenylist denyList, OperationType operation = OperationType.None)
            : base(name, RuleType.Assessment, ruleDetails)
        {
            this.StackDenyList = denyList;
            // Parameters is still null here, because object initializers run after the
            // constructor, so this always yields "O" until SetSourceDescription is called.
            this.AssessSourceDescription = this.GetSourceDescription();
            this.Operation = operation;
        }

        private string GetSourceDescription()
        {
            // "O" is used when the rule has no parameter patterns, whether Parameters is null or
            // empty.
            if (Parameters == null || Parameters.Length == 0) return "O";
            // ParameterIndex is shifted down by one. For example, indices 2 and 3 give "P1,P2".
            // With four or more patterns the default branch joins bare numbers without the "P"
            // prefix, so indices 1,2,3,4 give "0,1,2,3".
            return Parameters.Length switch
            {
                1 => Parameters[0].ParameterIndex == 1 ? "P0" : $"P{Parameters[0].ParameterIndex - 1}",
                2 => $"P{Parameters[0].ParameterIndex - 1},P{Parameters[1].ParameterIndex - 1}",
                3 => $"P{Parameters[0].ParameterIndex - 1},P{Parameters[1].ParameterIndex - 1},P{Parameters[2].ParameterIndex - 1}",
                _ => string.Join(",", Parameters.Select(p => Convert.ToString(p.ParameterIndex - 1)).ToArray())
            };
        }

        /// <summary>
        /// Callers that replace Parameters after construction call this to keep
        /// AssessSourceDescription in step.
        /// </summary>
        public void SetSourceDescription()
        {
            this.AssessSourceDescription = this.GetSourceDescription();
        }

        public static TriggerRule CreateFromXml(string name, StackDenylist denyList, XmlNode eventNode)
        {
            XmlNode methodNode = eventNode.SelectSingleNode("method");
            OperationType operation = OperationHelper.GetOperationFromXml(methodNode);

            var ruleDetails = CommonRuleDetails.CreateFromXml(methodNode);

            // Patterns for object and return come from the event node, while the class name and
            // the header-checking flag come from the method node.
            TriggerRule rule = new(name, ruleDetails, denyList, operation)
            {
                PerformPreMatchSubstring = XmlUtils.GetBoolAttribute(eventNode, "performPreMatchSubstring", false),
                InstanceOfClassName = XmlUtils.GetAttributeValue(methodNode, "className"),

                ThisObject = CreateObjectPattern(eventNode.SelectSingleNode("object"), name),
                ReturnObject = CreateObjectPattern(eventNode.SelectSingleNode("return"), name),

                RequiresSystemWebHeaderCheckingDisabled = IsSystemWebHeaderInjectionRule(ruleDetails.MethodSignature),
            };

            // Must run after the initializer, because it sets Parameters and then refreshes the
            // source description.
            AddParamsPatternToRule(rule, eventNode);

            return rule;
        }

        /// <summary>
        /// Builds a pattern from arguments instead of XML. For data-flow rules the three custom
        /// tags come first, followed by the caller's tags. For example, "ssrf" with ["x"] gives
        /// ["custom-validated","custom-encoded-ssrf","custom-validated-ssrf","x"]. A null
        /// requiredTags becomes an empty array.
        /// </summary>
        public static ObjectPattern CreateObjectPattern(string ruleName, int parameterIndex = 0, bool requiresTracked = false, string[] disallowedTags = null, string[] requiredTags = null, bool startsWithTaint = false, string unsafeStart = null)
        {
            ObjectPattern pattern = new() { ParameterIndex = parameterIndex, RequiresTracked = requiresTracked };

            List<string> disallowed = new();
            bool isDataFlowRule = IsDataFlowRule(ruleName);
            if (isDataFlowRule)
            {
                disallowed.Add("custom-validated");
                disallowed.Add("custom-encoded-" + ruleName);
                disallowed.Add("custom-validated-" + ruleName);
            }

            if (disallowedTags != null)
            {
                disallowed.AddRange(disallowedTags);
            }

            pattern.DisallowedTags = disallowed.ToArray();
            pattern.RequiredTags = requiredTags ?? Array.Empty<string>();
            pattern.StartsWithTaint = startsWithTaint;

            if (unsafeStart != null)
            {
                // An invalid pattern throws ArgumentException from the Regex constructor.
                pattern.UnsafeStart = new Regex(unsafeStart, RegexOptions.IgnoreCase | RegexOptions.Compiled);
            }

            return pattern;
        }

        private static void AddParamsPatternToRule(TriggerRule rule, XmlNode eventNode)
        {
            // Without a "params" child, Parameters stays null, Connector keeps its current value
            // and the description stays "O".
            XmlNode thisParam = eventNode.SelectSingleNode("params");
            if (thisParam != null)
            {
                XmlAttribute paramsAttribute = thisParam.Attributes["connector"];
                if (paramsAttribute != null)
                {
                    // Any value other than exactly "or" selects the And connector. A missing
                    // attribute leaves Connector unchanged.
                    rule.Connector = paramsAttribute.Value == "or" ? PatternConnector.OrConnector : PatternConnector.AndConnector;
                }

                List<ObjectPattern> paramList = new();
                foreach (XmlNode paramNode in thisParam.SelectNodes("param"))
                {
                    ObjectPattern paramPattern = CreateObjectPattern(paramNode, rule.Name);
                    // The "index" attribute is required: a missing one throws
                    // NullReferenceException here, and a non-integer makes int.Parse throw
                    // FormatException. The parsed index replaces the pattern's default index.
                    string paramIndex = paramNode.Attributes["index"].Value;
                    paramPattern.ParameterIndex = int.Parse(paramIndex);
                    paramList.Add(paramPattern);
                }

                // Patterns keep document order, which is the order used in the source description.
                rule.Parameters = paramList.ToArray();
                rule.SetSourceDescription();
            }
        }

        private static ObjectPattern CreateObjectPattern(XmlNode node, string ruleName)
        {
            // An absent "object" or "return" child yields a null pattern.
            if (node == null)
            {
                return null;
            }

            var requiredTags = CreateTagList(node, "required-tags", ruleName);
            var disallowedTags = CreateTagList(node, "disallowed-tags", ruleName);
            // Unlike the public overload, this reads RequiresTaintBeforeQs and GoodValueRegex as
            // well, and both regexes are null when their attributes are absent.
            var rule = new ObjectPattern()
            {
                RequiredTags = requiredTags.ToArray(),
                DisallowedTags = disallowedTags.ToArray(),
                RequiresTracked = XmlUtils.GetBoolAttribute(node, "tracked", false),
                StartsWithTaint = XmlUtils.GetBoolAttribute(node, "startsWithTaint", false),
                RequiresTaintBeforeQs = XmlUtils.GetBoolAttribute(node, "requiresTaintBeforeQs", false),
                UnsafeStart = GetRegex(node, "unsafeStart"),
                GoodValueRegex = GetRegex(node, "good-value-regex"),
            };

            return rule;
        }

        private static List<string> CreateTagList(XmlNode node, string attributeName, string ruleName)
        {
            List<string> customTags = new();
            bool isIastRule = IsDataFlowRule(ruleName);
            // Only disallowed tags get the custom data-flow tags. Required tags start empty.
            if (isIastRule && attributeName == "disallowed-tags")
            {
                customTags.Add("custom-validated");
                customTags.Add("custom-encoded-" + ruleName);
                customTags.Add("custom-validated-" + ruleName);
            }

            var tagInA = EventTags.CreateTagListFromXml(node, attributeName);
            // A null or empty tag list from the XML adds nothing.
            if (tagInA != null && tagInA.Length != 0)
            {
                customTags.AddRange(tagInA);
            }

            return customTags;
        }

        private static bool IsDataFlowRule(string ruleName)
        {
            // Exact, case-sensitive match on the rule name.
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
                case "smtp-injection":
                case "sql-injection":
                case "ssrf":
                case "stored-xss":
                case "trust-boundary-violation":
                case "unsafe-code-execution":
                case "untrusted-deserialization":
                case "unvalidated-forward":
                case "unvalidated-redirect":
                case "xpath-injection":
                case "xxe":
                    return true;

                default:
                    return false;
            }
        }

        private static Regex GetRegex(XmlNode paramNode, string attributeName)
        {
            // Attributes is null for nodes that are not elements, which yields a null regex.
            if (paramNode.Attributes != null)
            {
                var unsafeStart = paramNode.Attributes[attributeName];
                if (unsafeStart != null)
                {
                    // The value is compiled case-insensitively, and an invalid pattern throws
                    // ArgumentException.
                    return new Regex(unsafeStart.Value, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                }
            }

            return null;
        }

        private static bool IsSystemWebHeaderInjectionRule(string methodSignature)
        {
            // Exact string comparison, so a signature with different spacing or type names does
            // not match.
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
