/*
 * Builds dataflow trigger rules from XML policy elements and exposes the labels an assessment
 * event reports for them. CreateFromXml reads the method element for the operation and common rule
 * details, then builds object patterns for the target instance, the return value and each listed
 * parameter. It also flags rules whose method signature is one of four System.Web header-writing
 * calls. Each disallowed-tag list is prefixed with implicit custom-control tags chosen by the rule
 * name. The source description is derived from the parameter indexes and must be recomputed after
 * Parameters is assigned, because the constructor computes it before any patterns exist.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using DalteNo.Model;
using DalteNo.Policy.Dataflow;
using DalteNo.Utilities;

namespace LanlaTra.Instrumentation.Policy.Dataflow
{
    /// <summary>
    /// Pattern properties are public and settable, so a rule can be assembled from XML through
    /// CreateFromXml or by hand with the public CreateObjectPattern overload.
    /// </summary>
    public class TriggerRule : Rule, IAssessRuleInfo
    {
        /// <summary>
        /// CreateFromXml leaves ThisObject and ReturnObject null when the object or return element
        /// is absent, and leaves Parameters null when there is no params element.
        /// </summary>
        public ObjectPattern ThisObject { get; set; }
        public ObjectPattern[] Parameters { get; set; }
        public ObjectPattern ReturnObject { get; set; }

        /// <summary>
        /// Read from the performPreMatchSubstring attribute of the event element, and false when
        /// that attribute is missing.
        /// </summary>
        public bool PerformPreMatchSubstring { get; set; }

        /// <summary>
        /// Assigned only when the params element carries a connector attribute: the exact value
        /// "or" gives OrConnector, and any other value, including "OR", gives AndConnector.
        /// </summary>
        public PatternConnector Connector { get; set; }

        public StackDenylist StackDenyList { get; set; }

        /// <summary>
        /// True only when the method signature matches one of the four System.Web header methods in
        /// IsSystemWebHeaderInjectionRule.
        /// </summary>
        public bool RequiresSystemWebHeaderCheckingDisabled { get; set; }

        public SensorEventType AssessEventType => SensorEventType.METHOD;

        public string AssessEventTypeDescription => "TRIGGER";

        /// <summary>
        /// Recomputed only by the constructor and SetSourceDescription, so it goes stale if
        /// Parameters is replaced without calling SetSourceDescription afterwards.
        /// </summary>
        public string AssessSourceDescription { get; private set; }

        public string AssessTargetDescription => null; // no target info
        
        public override string ActionCategory => "TriggerRule";

        /// <summary>
        /// Get-only, so it is fixed at construction, and it is OperationType.None unless the caller
        /// passes an operation.
        /// </summary>
        public OperationType Operation { get; }
        
        public TriggerRule(string name, CommonRuleDetails ruleDetails, StackDenylist denyList, OperationType operation = OperationType.None)
            : base(name, RuleType.Assessment, ruleDetails)
        {
            StackDenyList = denyList;
            // Parameters is still null at this point, because object initializers run after the
            // constructor, so this call always yields "O"; code that fills Parameters must call
            // SetSourceDescription afterwards.
            AssessSourceDescription = GetSourceDescription();
            Operation = operation;
        }

        /// <summary>
        /// Maps each 1-based ParameterIndex to a 0-based "P" label: no parameters give "O", and
        /// indexes 2 and 3 give "P1,P2".
        /// </summary>
        private string GetSourceDescription()
        {
            if (Parameters == null || Parameters.Length == 0)
            {
                return "O"; // object
            }
            // A single pattern with index 1 yields "P0"; the next branch would produce the same
            // label for it.
            if (Parameters.Length == 1 && Parameters[0].ParameterIndex == 1)
            {
                return "P0"; // param 0
            }
            if (Parameters.Length == 1)
            {
                return $"P{Parameters[0].ParameterIndex - 1}";
            }
            if (Parameters.Length == 2)
            {
                return $"P{Parameters[0].ParameterIndex - 1},P{Parameters[1].ParameterIndex - 1}";
            }
            if (Parameters.Length == 3)
            {
                return $"P{Parameters[0].ParameterIndex - 1},P{Parameters[1].ParameterIndex - 1},P{Parameters[2].ParameterIndex - 1}";
            }
            // Four or more patterns are joined as bare numbers without the "P" prefix, so indexes
            // 1, 2, 3 and 4 yield "0,1,2,3".
            return string.Join(",", Parameters.Select(p => Convert.ToString(p.ParameterIndex - 1)).ToArray()); // list
        }

        /// <summary>
        /// Set the source description of this rule based on its parameter pattern.
        /// </summary>
        public void SetSourceDescription()
        {
            AssessSourceDescription = GetSourceDescription();
        }

        /// <summary>
        /// Expects a "method" child element for the operation and rule details, plus optional
        /// "object", "return" and "params" children of the event element.
        /// </summary>
        public static TriggerRule CreateFromXml(string name, StackDenylist denyList, XmlNode eventNode)
        {
            var methodNode = eventNode.SelectSingleNode("method");
            OperationType operation = OperationHelper.GetOperationFromXml(methodNode);
            var ruleDetails = CommonRuleDetails.CreateFromXml(methodNode);
            // The initializer runs after the constructor, so these patterns exist only once the
            // constructor has already set the source description.
            var result = new TriggerRule(name, ruleDetails, denyList, operation)
            {
                PerformPreMatchSubstring = XmlUtils.GetBoolAttribute(eventNode, "performPreMatchSubstring", false),
                ThisObject = CreateObjectPattern(eventNode.SelectSingleNode("object"), name),
                ReturnObject = CreateObjectPattern(eventNode.SelectSingleNode("return"), name),
                RequiresSystemWebHeaderCheckingDisabled = IsSystemWebHeaderInjectionRule(ruleDetails.MethodSignature)
            };
            // Parameters are added last so that the SetSourceDescription call inside
            // AddParamsPatternToRule sees the final parameter list.
            AddParamsPatternToRule(result, eventNode);
            return result;
        }
        
        /// <summary>
        /// Builds a pattern in code rather than from XML: the implicit custom-control tags for
        /// ruleName come first in DisallowedTags, followed by any tags the caller passes.
        /// GoodValueRegex and RequiresTaintBeforeQs are left unset.
        /// </summary>
        [SuppressMessage("ReSharper", "ParameterHidesMember")]
        public static ObjectPattern CreateObjectPattern(string ruleName, int parameterIndex = 0, bool requiresTracked = false,
            EventTag[] disallowedTags = null, EventTag[] requiredTags = null, bool startsWithTaint = false)
        {
            var result = new ObjectPattern
            {
                ParameterIndex = parameterIndex,
                RequiresTracked = requiresTracked,
            };

            var eventTags = new List<EventTag>();
            AppendImplicitCustomControlTags(ruleName, eventTags);
            // An empty array adds nothing, but the implicit tags are still kept.
            if (disallowedTags != null) // This could be an empty list of tags, which we could use as-is
                eventTags.AddRange(disallowedTags);
            result.DisallowedTags = eventTags.ToArray();
            // A null argument becomes an empty array, so RequiredTags is never null on patterns
            // built here.
            result.RequiredTags = requiredTags ?? Array.Empty<EventTag>();
            result.StartsWithTaint = startsWithTaint;
            return result;
        }

        /// <summary>
        /// Does nothing when there is no params element, so Parameters stays null and the
        /// description stays "O". A params element with no param children gives an empty array,
        /// which also describes as "O".
        /// </summary>
        private static void AddParamsPatternToRule(TriggerRule rule, XmlNode eventNode)
        {
            var paramsNode = eventNode.SelectSingleNode("params");
            if (paramsNode != null)
            {
                var connectorAttribute = paramsNode.Attributes["connector"];
                if (connectorAttribute != null)
                {
                    rule.Connector = connectorAttribute.Value == "or" ? PatternConnector.OrConnector : PatternConnector.AndConnector;
                }

                var paramPatterns = new List<ObjectPattern>();
                // Patterns keep the document order of the param elements, and that order sets the
                // order of the labels in the source description.
                foreach (XmlNode n in paramsNode.SelectNodes("param"))
                {
                    var pattern = CreateObjectPattern(n, rule.Name);
                    // Each param element must have an index attribute holding an integer; a
                    // missing attribute throws NullReferenceException and a non-numeric value
                    // makes int.Parse throw FormatException.
                    var indexString = n.Attributes["index"].Value;
                    // The index is stored as written in the XML and treated as 1-based when the
                    // description is built, so index="1" becomes "P0".
                    pattern.ParameterIndex = int.Parse(indexString);
                    paramPatterns.Add(pattern);
                }

                rule.Parameters = paramPatterns.ToArray();
                rule.SetSourceDescription();
            }
        }

        /// <summary>
        /// Returns null for a missing element, which is how an absent object or return element
        /// leaves the matching rule property null.
        /// </summary>
        private static ObjectPattern CreateObjectPattern(XmlNode node, string ruleName)
        {
            if (node == null)
                return null;
            var requiredEventTags = CreateTagList(node, "required-tags", ruleName);
            var disallowedEventTags = CreateTagList(node, "disallowed-tags", ruleName);
            // Attribute-backed flags default to false when absent, and GoodValueRegex is null
            // unless a good-value-regex attribute is present.
            var returnObject = new ObjectPattern
            {
                RequiredTags = requiredEventTags.ToArray(),
                DisallowedTags = disallowedEventTags.ToArray(),
                RequiresTracked = XmlUtils.GetBoolAttribute(node, "tracked", false),
                StartsWithTaint = XmlUtils.GetBoolAttribute(node, "startsWithTaint", false),
                RequiresTaintBeforeQs = XmlUtils.GetBoolAttribute(node, "requiresTaintBeforeQs", false),
                GoodValueRegex = GetRegex(node, "good-value-regex")
            };
            return returnObject;
        }

        /// <summary>
        /// Create a list of event tags based upon the values in the xml node and the type in the attribute name.  This method does the basic
        /// conversion and then adds the extra custom handling tags if passed in.
        /// </summary>
        /// <param name="node">node to base the creation on</param>
        /// <param name="attributeName">tag name to use</param>
        /// <param name="ruleName">rule name to use</param>
        private static List<EventTag> CreateTagList(XmlNode node, string attributeName, string ruleName)
        {
            var resultList = new List<EventTag>();
            // Only the exact name "disallowed-tags" triggers the implicit tags, so required-tag
            // lists contain only what the XML declares.
            var isDisallowed = attributeName == "disallowed-tags";
            if (isDisallowed)
            {
                // The implicit tags are appended before the XML tags, so they always lead the
                // disallowed list.
                AppendImplicitCustomControlTags(ruleName, resultList);
            }
            var tags = EventTagStringConverter.CreateTagListFromXml(node, attributeName);
            // A null or empty result from the converter is skipped, leaving the list empty or
            // holding only the implicit tags.
            if (tags != null && tags.Length > 0)
            {
                resultList.AddRange(tags);
            }
            return resultList;
        }

        /// <summary>
        /// Attempt to convert the regular expression found in the node's attribute into a <code>Regex</code>.  Missing attributes
        /// are returned as null <code>Regex</code>'s.
        /// </summary>
        /// <param name="paramNode">xml node / parameter</param>
        /// <param name="attributeName">good regex string</param>
        /// <returns>a <code>Regex</code> object or null</returns>
        private static Regex GetRegex(XmlNode paramNode, string attributeName)
        {
            // Attributes is null for nodes that are not elements, and that case also returns null.
            if (paramNode.Attributes != null)
            {
                var attribute = paramNode.Attributes[attributeName];
                if (attribute != null)
                {
                    // The pattern is compiled once, when the rule is loaded, and matches
                    // case-insensitively; an invalid pattern throws ArgumentException while the
                    // rule is being built from XML.
                    return new Regex(attribute.Value, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                }
            }

            return null;
        }

        /// <summary>
        /// Special case rule check that disables header checking / rewrite.  This is done
        /// because user can potential supply a known malicious header, but the user doesn't
        /// have access to the location to lower the security of the application, so we
        /// temporarily escalate so the header injection can be verified as malicious before
        /// effectively denying the change.
        /// </summary>
        /// <param name="methodSignature">method signature of System.Web rule</param>
        /// <returns>true if we are adding headers</returns>
        private static bool IsSystemWebHeaderInjectionRule(string methodSignature)
        {
            // The comparison is an exact, ordinal match on the full signature text, so any
            // difference in spacing or parameter type names yields false. A null signature falls
            // through to the default case and also yields false.
            return methodSignature switch
            {
                "void System.Web.HttpResponse.AddHeader(System.String,System.String)" => true,
                "void System.Web.HttpResponse.AppendHeader(System.String,System.String)" => true,
                "void System.Web.HttpHeaderCollection.Add(System.String,System.String)" => true,
                "void System.Web.HttpHeaderCollection.Set(System.String,System.String)" => true,
                _ => false
            };
        }

        /// <summary>
        /// Initialize rules with custom control tags. Custom rules provide an internal setting that automatically adds the validated and encoded
        /// tags for the current rule being added.
        /// </summary>
        /// <param name="ruleName">rule name to process</param>
        /// <param name="eventTags">list of tags to append to</param>
        [SuppressMessage("ReSharper", "SwitchStatementMissingSomeCases")]
        private static void AppendImplicitCustomControlTags(string ruleName, List<EventTag> eventTags)
        {
            // A null or empty name adds no tags.
            if (!string.IsNullOrEmpty(ruleName))
            {
                // Branches on the name length first and then confirms the full string, so a name
                // of a known length that does not match adds nothing. For example, "sql-injectiox"
                // has length 13 and starts with 's', but it fails the equality check.
                switch (ruleName.Length)
                {
                    case 16:
                        // Each recognised name adds the generic CustomValidated tag plus its own
                        // encoded and validated tags, three tags in all.
                        if (ruleName == "header-injection")
                        {
                            eventTags.Add(EventTag.CustomValidated);
                            eventTags.Add(EventTag.CustomEncoded_HeaderInjection);
                            eventTags.Add(EventTag.CustomValidated_HeaderInjection);
                        }

                        break;
                    case 4:
                        if (ruleName == "ssrf")
                        {
                            eventTags.Add(EventTag.CustomValidated);
                            eventTags.Add(EventTag.CustomEncoded_Ssrf);
                            eventTags.Add(EventTag.CustomValidated_Ssrf);
                        }

                        break;
                    case 10:
                        if (ruleName == "stored-xss")
                        {
                            eventTags.Add(EventTag.CustomValidated);
                            eventTags.Add(EventTag.CustomEncoded_StoredXss);
                            eventTags.Add(EventTag.CustomValidated_StoredXss);
                        }

                        break;
                    case 24:
                        if (ruleName == "trust-boundary-violation")
                        {
                            eventTags.Add(EventTag.CustomValidated);
                            eventTags.Add(EventTag.CustomEncoded_TrustBoundaryViolation);
                            eventTags.Add(EventTag.CustomValidated_TrustBoundaryViolation);
                        }

                        break;
                    case 21:
                        if (ruleName == "unsafe-code-execution")
                        {
                            eventTags.Add(EventTag.CustomValidated);
                            eventTags.Add(EventTag.CustomEncoded_UnsafeCodeExecution);
                            eventTags.Add(EventTag.CustomValidated_UnsafeCodeExecution);
                        }

                        break;
                    case 25:
                        if (ruleName == "untrusted-deserialization")
                        {
                            eventTags.Add(EventTag.CustomValidated);
                            eventTags.Add(EventTag.CustomEncoded_UntrustedDeserialization);
                            eventTags.Add(EventTag.CustomValidated_UntrustedDeserialization);
                        }

                        break;
                    case 19:
                        if (ruleName == "unvalidated-forward")
                        {
                            eventTags.Add(EventTag.CustomValidated);
                            eventTags.Add(EventTag.CustomEncoded_UnvalidatedForward);
                            eventTags.Add(EventTag.CustomValidated_UnvalidatedForward);
                        }

                        break;
                    // "xxe" adds only its own two tags, without the generic CustomValidated tag.
                    case 3:
                        if (ruleName == "xxe")
                        {
                            eventTags.Add(EventTag.CustomEncoded_Xxe);
                            eventTags.Add(EventTag.CustomValidated_Xxe);
                        }

                        break;
                    // Several names share length 20, so the first character picks the candidate
                    // before the full comparison; a new name of an existing length must be added
                    // under that length's first-character switch.
                    case 20:
                        switch (ruleName[0])
                        {
                            case 'r':
                                if (ruleName == "reflection-injection")
                                {
                                    eventTags.Add(EventTag.CustomValidated);
                                    eventTags.Add(EventTag.CustomEncoded_ReflectionInjection);
                                    eventTags.Add(EventTag.CustomValidated_ReflectionInjection);
                                }

                                break;
                            case 'u':
                                if (ruleName == "unvalidated-redirect")
                                {
                                    eventTags.Add(EventTag.CustomValidated);
                                    eventTags.Add(EventTag.CustomEncoded_UnvalidatedRedirect);
                                    eventTags.Add(EventTag.CustomValidated_UnvalidatedRedirect);
                                }

                                break;
                        }

                        break;
                    // Length 14 is shared by three names, told apart by their first letters 'l',
                    // 'p' and 's'.
                    case 14:
                        switch (ruleName[0])
                        {
                            case 'l':
                                if (ruleName == "ldap-injection")
                                {
                                    eventTags.Add(EventTag.CustomValidated);
                                    eventTags.Add(EventTag.CustomEncoded_LdapInjection);
                                    eventTags.Add(EventTag.CustomValidated_LdapInjection);
                                }

                                break;
                            case 'p':
                                if (ruleName == "path-traversal")
                                {
                                    eventTags.Add(EventTag.CustomValidated);
                                    eventTags.Add(EventTag.CustomEncoded_PathTraversal);
                                    eventTags.Add(EventTag.CustomValidated_PathTraversal);
                                }

                                break;
                            case 's':
                                if (ruleName == "smtp-injection")
                                {
                                    eventTags.Add(EventTag.CustomValidated);
                                    eventTags.Add(EventTag.CustomEncoded_SmtpInjection);
                                    eventTags.Add(EventTag.CustomValidated_SmtpInjection);
                                }

                                break;
                        }

                        break;
                    case 15:
                        switch (ruleName[0])
                        {
                            case 'n':
                                if (ruleName == "nosql-injection")
                                {
                                    eventTags.Add(EventTag.CustomValidated);
                                    eventTags.Add(EventTag.CustomEncoded_NosqlInjection);
                                    eventTags.Add(EventTag.CustomValidated_NosqlInjection);
                                }

                                break;
                            // "xpath-injection" adds only its two specific tags and omits the
                            // generic CustomValidated tag.
                            case 'x':
                                if (ruleName == "xpath-injection")
                                {
                                    eventTags.Add(EventTag.CustomEncoded_XpathInjection);
                                    eventTags.Add(EventTag.CustomValidated_XpathInjection);
                                }

                                break;
                        }

                        break;
                    // For example, "sql-injection" has 13 characters and starts with 's', so it
                    // reaches the branch below, which adds CustomValidated,
                    // CustomEncoded_SqlInjection and CustomValidated_SqlInjection.
                    case 13:
                        switch (ruleName[0])
                        {
                            case 'c':
                                if (ruleName == "cmd-injection")
                                {
                                    eventTags.Add(EventTag.CustomValidated);
                                    eventTags.Add(EventTag.CustomEncoded_CmdInjection);
                                    eventTags.Add(EventTag.CustomValidated_CmdInjection);
                                }

                                break;
                            case 'l':
                                if (ruleName == "log-injection")
                                {
                                    eventTags.Add(EventTag.CustomValidated);
                                    eventTags.Add(EventTag.CustomEncoded_LogInjection);
                                    eventTags.Add(EventTag.CustomValidated_LogInjection);
                                }

                                break;
                            case 'r':
                                if (ruleName == "reflected-xss")
                                {
                                    eventTags.Add(EventTag.CustomValidated);
                                    eventTags.Add(EventTag.CustomEncoded_ReflectedXss);
                                    eventTags.Add(EventTag.CustomValidated_ReflectedXss);
                                }

                                break;
                            case 's':
                                if (ruleName == "sql-injection")
                                {
                                    eventTags.Add(EventTag.CustomValidated);
                                    eventTags.Add(EventTag.CustomEncoded_SqlInjection);
                                    eventTags.Add(EventTag.CustomValidated_SqlInjection);
                                }

                                break;
                        }

                        break;
                }
            }
        }
    }
}
