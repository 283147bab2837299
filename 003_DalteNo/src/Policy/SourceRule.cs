/*
 * Describes a method whose result creates new tracked data: which tags to apply, where the data
 * lands, what origin to report and which callers to skip. CreateFromXml fills defaults, with
 * Return as target, UNKNOWN as source type and false for the deserializer flag, and ToXElement
 * writes the same fields back. Through IAssessRuleInfo it reports a PROPAGATION event described as
 * "CREATION", with the target's string form as target description and no source description.
 */
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using DalteNo.Utilities;
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace DalteNo.Policy
{
    public class SourceRule : Rule, IAssessRuleInfo
    {
        public InputOriginSourceType SourceType;      // Event source - used to report source data in event
        public string SourceName;           // Event source name - used for custom source names
        /// <summary>
        /// Read from the "tags" attribute through EventTags; null for disabled rules.
        /// </summary>
        public string[] Tags;
        public StackBlacklist StackBlacklist;       // what calling methods to block
        public bool IsDeserializer;

        public DataPointer Target;      // where to store the new asset

        public OperationType Operation;

        public SourceRule(string name, CommonRuleDetails ruleDetails, string[] tags, StackBlacklist stackBlacklist,
                                    bool isDeserializer = false, DataPointer target = null,
                                    InputOriginSourceType type = InputOriginSourceType.UNKNOWN,
                                    string sourceName = null,
                                    OperationType operation = OperationType.None) :
                                    base(name, RuleType.Assessment, ruleDetails)
        {
            Tags = tags;
            StackBlacklist = stackBlacklist;
            SourceType = type;
            SourceName = sourceName;
            IsDeserializer = isDeserializer;
            Target = target;
            Operation = operation;

            // A null target is described as "R", the same place CreateFromXml picks when no target
            // is given.
            AssessTargetDescription = Target?.ToString() ?? "R";
        }

        #region IAssessRuleInfo

        public SensorEventType AssessEventType { get { return SensorEventType.PROPAGATION; } }
        public string AssessEventTypeDescription { get { return "CREATION"; } }
        public string AssessSourceDescription { get { return null; } }
        public string AssessTargetDescription { get; private set; }

        #endregion

        public static SourceRule CreateFromXml(XmlNode node)
        {
            string name = XmlUtils.GetAttributeValue(node, "name");

            // source rules may be disabled, return a simple rule (name, activated)
            var ruleDetails = CommonRuleDetails.CreateFromXml(node);
            if (!ruleDetails.Enabled)
            {
                // Disabled rules keep only name and common details; Tags, StackBlacklist and
                // Target stay null, so ToXElement cannot be used on them.
                return  new SourceRule(name, ruleDetails, null,
                            null);
            }

            // A missing attribute counts as false, and bool.TryParse leaves false for values like
            // "yes" while accepting "True" in any case.
            string deserializerValue = node.Attributes["deserializer"]?.Value ?? "false";
            bool isDeserializer;
            bool.TryParse(deserializerValue, out isDeserializer);

            var target = DataPointer.CreateTarget(XmlUtils.GetAttributeValue(node, "target"));
            // CreateTarget returns null only for an empty attribute; malformed values already
            // became P0 with a warning.
            if (target == null)
            {
                target = new DataPointer("target", DataPointerType.Return);
            }

            string sourceTypeAttr = XmlUtils.GetAttributeValue(node, "sourceType");
            InputOriginSourceType type = InputOriginSourceType.UNKNOWN;
            try
            {
                // Parsing ignores case, so "QUERYSTRING" or "querystring" both match; a missing or
                // unknown value throws and is caught.
                type = (InputOriginSourceType)Enum.Parse(typeof(InputOriginSourceType), sourceTypeAttr, true);
            }
            catch { }   // will be default UNKNOWN if type is bogus

            string sourceNameAttr = XmlUtils.GetAttributeValue(node, "sourceName");

            var tags = EventTags.CreateTagListFromXml(node, "tags");
            var stackBlacklist = StackBlacklist.CreateFromXml(node);
            var operation = OperationHelper.GetOperationFromXml(node);

            return new SourceRule(name, ruleDetails, tags, stackBlacklist,
                                    isDeserializer, target, type, sourceNameAttr, operation);
        }

        internal XElement ToXElement()
        {
            // XElement skips null content, so "deserializer" and "sourceName" appear only when
            // set. The source type is written in lowercase, which CreateFromXml reads back because
            // its parse ignores case.
            XElement element = new XElement("method",
                                new XAttribute("name", Name),
                                new XAttribute("tags", string.Join(",", Tags.Select(t => t).ToArray())),
                                IsDeserializer? new XAttribute("deserializer", "true"): null,
                                Target.ToXAttribute(),
                                StackBlacklist.ToXElement(),
                                new XAttribute("sourceType", Enum.GetName(typeof(InputOriginSourceType),
                                                                            SourceType).ToLowerInvariant()),
                                string.IsNullOrEmpty(SourceName) ? null : new XAttribute("sourceName", SourceName),
                                Operation.ToXAttribute());

            // The shared rule details are appended after the source-specific attributes, as in the
            // other rule types.
            _ruleDetails.AddXAttributes(element);
            _ruleDetails.AddXElements(element);

            return element;
        }
    }
}
