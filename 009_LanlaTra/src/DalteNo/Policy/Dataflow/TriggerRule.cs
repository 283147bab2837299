/*
 * Holds one assessment trigger: the method it applies to, plus optional constraints on the target
 * object, each parameter and the return value, and how the parameter constraints are combined.
 * CreateFromXml builds the rule from an event node and fills the patterns only for enabled rules.
 * ProcessParamPatterns reads the params and refreshes the source description. ToXml writes an
 * event element in a similar shape, though bool and regex settings are written as attributes.
 * AssessSourceDescription is derived from Parameters and is not updated on its own. It is
 * recomputed by SetSourceDescription.
 */
using DalteNo.Model;
namespace DalteNo.Policy.Dataflow
{
    using System.Text.RegularExpressions;
    using System.Xml;
    using DalteNo.Utilities;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using DalteNo.Logs;
    using System.Xml.Linq;
    public class TriggerRule : Rule, IAssessRuleInfo
    {
        public TriggerRule(string name, CommonRuleDetails ruleDetails, StackBlacklist blacklist)
               : base(name, DalteNo.Policy.RuleType.Assessment, ruleDetails)
        {
            StackBlacklist = blacklist;
            // Parameters is still null while the constructor runs, so the description always
            // starts as "O" until SetSourceDescription runs.
            AssessSourceDescription = MakeSourceDescription();
        }
        /// <summary>
        /// Automatically computes source description string
        /// from parameters.
        /// </summary>
        /// <returns></returns>
        private string MakeSourceDescription()
        {
            // Builds a text from the stored parameter indexes, each lowered by one. For example,
            // indexes 1 and 3 give "P0,P2". Up to three parameters get a "P" prefix; four or more
            // are joined as plain numbers, so 1,2,3,4 gives "0,1,2,3".
            if (Parameters == null || Parameters.Length == 0)
            {
                return "O";
            }
            
            if (Parameters.Length == 1)
            {
                if( Parameters[0].ParameterIndex == 1)
                    return "P0";
                return string.Format("P{0}", Parameters[0].ParameterIndex-1);
            }

            if (Parameters.Length == 2)
                return string.Format("P{0},P{1}", Parameters[0].ParameterIndex-1, Parameters[1].ParameterIndex-1);
                        
            if (Parameters.Length == 3)
                return string.Format("P{0},P{1},P{2}", Parameters[0].ParameterIndex - 1, Parameters[1].ParameterIndex - 1, Parameters[2].ParameterIndex - 1);

            return string.Join(",", Parameters.Select(param => Convert.ToString(param.ParameterIndex - 1)).ToArray());
        }

        /// <summary>
        /// Set the SourceDescription, to be used after changing
        /// pointers to this.
        /// </summary>
        public void SetSourceDescription()
        {
            // Must be called again after Parameters is replaced, or the description keeps
            // describing the old array.
            AssessSourceDescription = MakeSourceDescription();
        }

        /// <summary>
        /// These constraints apply to what "this" object must do to be input or output
        /// by any of the methods on this list.
        /// </summary>
        public ObjectPattern ThisObject { get; set; }

        /// <summary>
        /// An array of contraints on the objects passed into the methods in the list.
        /// Null element in the array means that object was unconstrained.  Null array
        /// means there are no contraints at all.
        /// </summary>
        public ObjectPattern[] Parameters { get; set; }

        /// <summary>
        /// Set of contraints on the Return object.  Null means no contraints.
        /// </summary>
        public ObjectPattern ReturnObject { get; set; }

        /// <summary>
        /// If set, require (using a non-regex) substring check to decide if this method is a match.
        /// </summary>
        public bool PerformPreMatchSubstring { get; set; }

        /// <summary>
        /// How the parameter patterns are combined (AND or OR).
        /// </summary>
        public PatternConnector Connector { get; set; }

        /// <summary>
        /// what to do when the stackTrace to this method matches a blacklist rule
        /// </summary>
        public StackBlacklist StackBlacklist { get; set; }

        /// <summary>
        /// Set for the header-setting methods of HttpResponse and HttpHeaderCollection.
        /// </summary>
        public bool RequiresSystemWebHeaderCheckingDisabled { get; set; }

        public string InstanceOfClassName;

        public SensorEventType AssessEventType
        {
            get { return SensorEventType.METHOD; }
        }

        public string AssessEventTypeDescription
        {
            get { return "TRIGGER"; }
        }

        public string AssessSourceDescription { get; private set; }

        public string AssessTargetDescription
        {
            get { return null; }
        }

        /// <summary>
        /// A disabled rule gets only its name, method details and blacklist. Its patterns,
        /// connector and header flag keep their defaults.
        /// </summary>
        public static TriggerRule CreateFromXml(string name, StackBlacklist blacklist, bool enabled, XmlNode eventNode)
        {
            XmlNode methodNode = eventNode.SelectSingleNode("method");
            var cd = CommonRuleDetails.CreateFromXml(methodNode);
            var trig = new TriggerRule(name, cd, blacklist);
            if (enabled)
            {
                trig.PerformPreMatchSubstring = XmlUtils.GetBoolAttribute(eventNode, "performPreMatchSubstring", false);
                trig.InstanceOfClassName = XmlUtils.GetAttributeValue(methodNode, "className");
                // A missing "object" child yields null, which leaves the target object
                // unconstrained.
                trig.ThisObject = CreateObjectPatternFromXml(eventNode.SelectSingleNode("object"));

                ProcessParamPatterns(trig, eventNode);

                /* <return>
                     <required-tags>QSCleanSQLQueryResult,QSCleanGetConnectionResult</required-tags>
                     <good-value-regex>.+</good-value-regex>
                   </return> */
                trig.ReturnObject = CreateObjectPatternFromXml(eventNode.SelectSingleNode("return"));

                // Compares against the method signature parsed into the common details.
                trig.RequiresSystemWebHeaderCheckingDisabled = MethodFollowsSetter(cd.MethodSignature);
            }

            return trig;
        }

        private static void ProcessParamPatterns(TriggerRule ret, XmlNode eventNode)
        {
            XmlNode paramsNode = eventNode.SelectSingleNode("params");
            if (paramsNode != null)
            {
                XmlAttribute connectorAttribute = paramsNode.Attributes["connector"];
                // Only the exact lowercase value "or" selects OR; any other value means AND.
                // Without the attribute, Connector keeps whatever value it already had.
                if( connectorAttribute != null )
                {
                    if( connectorAttribute.Value == "or" )
                        ret.Connector = PatternConnector.OrConnector;
                    else 
                        ret.Connector = PatternConnector.AndConnector;
                }

                /* paramNodes  
                <param index='0'>
                    <required-tags>sample_tag</required-tags>
                </param> */
                var paramPatterns = new List<ObjectPattern>();
                foreach (XmlNode pnode in paramsNode.SelectNodes("param"))
                {
                    var op = CreateObjectPatternFromXml(pnode);
                    // Every param element needs an index attribute. A missing attribute throws
                    // NullReferenceException, and a value that is not an integer makes Int32.Parse
                    // throw FormatException.
                    var paramIndexString = pnode.Attributes["index"].Value;
                    op.ParameterIndex = Int32.Parse(paramIndexString);
                    paramPatterns.Add(op);
                }
                /* have to convert to array */
                ret.Parameters = paramPatterns.ToArray();
                // Needed because the constructor computed the description before Parameters
                // existed.
                ret.SetSourceDescription();
            }
        }

        /// <summary>
        /// A null node returns null, which the properties treat as no constraint. Tag lists come
        /// from the "required-tags" and "disallowed-tags" children, and the bool flags default to
        /// false when absent.
        /// </summary>
        private static ObjectPattern CreateObjectPatternFromXml(XmlNode node)
        {
            if (node == null)
            {
                return null;
            }
            var ret = new ObjectPattern();
            ret.RequiredTags = EventTags.CreateTagListFromXml(node, "required-tags");
            ret.DisallowedTags = EventTags.CreateTagListFromXml(node, "disallowed-tags");
            ret.RequiresTracked = XmlUtils.GetBoolAttribute(node, "tracked", false);
            ret.StartsWithTaint = XmlUtils.GetBoolAttribute(node, "startsWithTaint", false);
            ret.RequiresTaintBeforeQs = XmlUtils.GetBoolAttribute(node, "requiresTaintBeforeQs", false);
            ret.UnsafeStart = GetRegex(node, "unsafeStart");
            ret.GoodValueRegex = GetRegex(node, "good-value-regex");
            return ret;
        }

        /// <summary>
        /// Attributes is null for nodes that are not elements, so the check avoids a null
        /// dereference. The pattern is compiled and matched ignoring case, and an invalid pattern
        /// throws while the rule is being built.
        /// </summary>
        private static Regex GetRegex(XmlNode node, string attrName)
        {
            if (node.Attributes != null)
            {
                var attr = node.Attributes[attrName];
                if (attr != null)
                {
                    return new Regex(attr.Value, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                }
            }
            return null;
        }

        /// <summary>
        /// Uses exact, case-sensitive string equality against four header-setting signatures. Any
        /// other spelling or overload returns false.
        /// </summary>
        private static bool MethodFollowsSetter(string methodSignature)
        {
            if (methodSignature == "void System.Web.HttpResponse.AddHeader(System.String,System.String)" ||
                methodSignature == "void System.Web.HttpResponse.AppendHeader(System.String,System.String)" ||
                methodSignature == "void System.Web.HttpHeaderCollection.Add(System.String,System.String)" ||
                methodSignature == "void System.Web.HttpHeaderCollection.Set(System.String,System.String)")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// In LINQ to XML, null content is skipped, so each conditional null simply leaves out that
        /// attribute or element. The connector is written only when parameters exist.
        /// </summary>
        internal XElement ToXml()
        {
            var methodNode = new XElement("method",
                                          // The class (string type) attribute is optional.
                                          string.IsNullOrEmpty(InstanceOfClassName) ? null : new XAttribute("className", InstanceOfClassName));

            RuleDetails.AddXAttributes(methodNode);
            RuleDetails.AddXElements(methodNode);

            var eventNode = new XElement("event",
                                         PerformPreMatchSubstring ? new XAttribute("performPreMatchSubstring", "true") : null,
                                         methodNode,
                                         ThisObject != null ? GetXmlFromObjectPattern("object", ThisObject) : null,
                                         ReturnObject != null ? GetXmlFromObjectPattern("return", ReturnObject) : null,
                                         Parameters != null && Parameters.Length > 0 ?
                                         new XElement("params",
                                                      new XAttribute("connector", GetXmlConnectorValue(Connector)),
                                                      Parameters.Select(p =>
                                                                        {
                                                                            var xml = GetXmlFromObjectPattern("param", p);
                                                                            // The index is written exactly as stored, without
                                                                            // the minus one used in the source description.
                                                                            xml.Add(new XAttribute("index", p.ParameterIndex));
                                                                            return xml;
                                                                        }))
                                         : null);
            return eventNode;
        }

        /// <summary>
        /// Both tag arrays must be non-null, because their Length is read directly; for example,
        /// tags {"a","b"} become "a,b". The three flags are always written as "true" or "false",
        /// and each regex is written as its pattern text.
        /// </summary>
        private static XElement GetXmlFromObjectPattern(string tagname, ObjectPattern op)
        {
            var node = new XElement(tagname,
                                    op.RequiredTags.Length > 0 ? new XAttribute("required-tags", String.Join(",", op.RequiredTags.Select(s => s).ToArray())) : null,
                                    op.DisallowedTags.Length > 0 ? new XAttribute("disallowed-tags", String.Join(",", op.DisallowedTags.Select(s => s).ToArray())) : null,
                                    new XAttribute("tracked", op.RequiresTracked),
                                    new XAttribute("startsWithTaint", op.StartsWithTaint),
                                    new XAttribute("requiresTaintBeforeQs", op.RequiresTaintBeforeQs),
                                    op.UnsafeStart != null ? new XAttribute("unsafeStart", op.UnsafeStart) : null,
                                    op.GoodValueRegex != null ? new XAttribute("good-value-regex", op.GoodValueRegex) : null);
            return node;
        }

        /// <summary>
        /// Any value outside the two known connectors is written as "or". On reading, only "or"
        /// maps back to OR and everything else maps to AND.
        /// </summary>
        private static string GetXmlConnectorValue(PatternConnector pc)
        {
            switch (pc)
            {
                case PatternConnector.AndConnector:
                    return "and";
                case PatternConnector.OrConnector:
                    return "or";
                default:
                    return "or";
            }
        }
    }
}
