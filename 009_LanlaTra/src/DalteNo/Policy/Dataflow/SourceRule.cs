/*
 * Describes a method whose result becomes a new tracked value, read from and written to policy
 * XML. CreateFromXml fills in a default for each optional attribute it reads. ToXElement writes
 * the same attribute names back, lowercasing the source type and omitting the deserializer flag,
 * source name and operation when they hold their defaults.
 */
using DalteNo.Model;
namespace DalteNo.Policy.Dataflow
{
    using DalteNo.TeamServerMessages.Finding.Event;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;
    using DalteNo.Utilities;
    using DalteNo.Policy;

    public class SourceRule : Rule, IAssessRuleInfo
    {
        public InputOriginSourceType SourceType;
        public string SourceName;
        public string[] Tags;
        public StackBlacklist StackBlacklist;
        public bool IsDeserializer;

        public DataPointer Target;
        public OperationType Operation;

        private string _assessTargetDescription;

        public SourceRule(string name, CommonRuleDetails ruleDetails,
            string[] tags, StackBlacklist stackBlacklist, DataPointer target, bool isDeserializer = false,
            InputOriginSourceType type = InputOriginSourceType.UNKNOWN, string sourceName = null, OperationType operation = OperationType.None)
            : base(name, RuleType.Assessment, ruleDetails)
        {
            Tags = tags;
            StackBlacklist = stackBlacklist;
            SourceType = type;
            SourceName = sourceName;
            IsDeserializer = isDeserializer;
            Target = target;
            Operation = operation;
            // Falls back to "R" when no target is given, as happens for disabled rules.
            AssessTargetDescription = Target?.ToString() ?? "R";
        }

        /// <summary>
        /// The event type is PROPAGATION while the reported description is CREATION; both are fixed
        /// for every source rule.
        /// </summary>
        public SensorEventType AssessEventType => SensorEventType.PROPAGATION;
        public string AssessEventTypeDescription => "CREATION";
        public string AssessSourceDescription => null;
        public string AssessTargetDescription
        {
            get => _assessTargetDescription;
            private set => _assessTargetDescription = value;
        }

        public static SourceRule CreateFromXml(XmlNode node)
        {
            string name = XmlUtils.GetAttributeValue(node, "name");
            var ruleDetails = CommonRuleDetails.CreateFromXml(node);
            if (!ruleDetails.Enabled)
            {
                // Disabled rules skip every other attribute and carry null tags, blacklist and
                // target.
                return new SourceRule(name, ruleDetails, null, null, null, false, InputOriginSourceType.UNKNOWN, null,
                    OperationType.None);
            }

            var isDeserializerAttribute = node.Attributes["deserializer"];
            // A missing deserializer attribute reads as "false", and TryParse also leaves false
            // for text that is not a boolean, such as "yes".
            var isDeserializer = isDeserializerAttribute?.Value ?? "false";
            bool.TryParse(isDeserializer, out bool isDeserializerBool);
            // When CreateTarget yields null, the target defaults to the method's return value.
            var target = DataPointer.CreateTarget(XmlUtils.GetAttributeValue(node, "target")) ?? new DataPointer("target", DataPointerType.Return);
            var sourceTypeStr = XmlUtils.GetAttributeValue(node, "sourceType");
            var s = InputOriginSourceType.UNKNOWN;
            // Parsing ignores case; a missing or unknown sourceType makes Enum.Parse throw, and
            // the empty catch keeps UNKNOWN instead of failing the rule.
            try
            {
                s = (InputOriginSourceType)System.Enum.Parse(typeof(InputOriginSourceType), sourceTypeStr, true);
            }
            catch { }
            string sourceName = XmlUtils.GetAttributeValue(node, "sourceName");
            var tags = EventTags.CreateTagListFromXml(node, "tags");
            var stackBlacklist = StackBlacklist.CreateFromXml(node);
            var operation = OperationHelper.GetOperationFromXml(node);
            return new SourceRule(name, ruleDetails, tags, stackBlacklist, target, isDeserializerBool,
                s, sourceName, operation);
        }

        internal XElement ToXElement()
        {
            var root = new XElement("method",
                new XAttribute("name", Name),
                new XAttribute("tags", string.Join(",", Tags.Select(a => a).ToArray())),
                IsDeserializer ? new XAttribute("deserializer", "true") : null,
                Target.ToXAttribute(),
                StackBlacklist.ToXElement(),
                new XAttribute("sourceType",
                    System.Enum.GetName(typeof(InputOriginSourceType), SourceType).ToLowerInvariant()),
                string.IsNullOrEmpty(SourceName) ? null : new XAttribute("sourceName", SourceName),
                OperationHelper.ToXAttribute(Operation));

            RuleDetails.AddXAttributes(root);
            RuleDetails.AddXElements(root);

            return root;
        }
    }
}
