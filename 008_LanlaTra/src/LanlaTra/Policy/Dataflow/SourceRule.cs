/*
 * Builds assessment rules that mark data as newly tracked, either directly or from an XML policy
 * node through CreateFromXml. CreateFromXml reads each attribute and applies defaults where one is
 * absent or cannot be parsed: the deserializer flag becomes false, the target becomes a return
 * pointer named "target", and the source type becomes UNKNOWN. It then passes everything to the
 * constructor. The constructor copies its arguments into public fields and computes
 * AssessTargetDescription once from Target, so later assignments to Target do not change the
 * description.
 */
namespace LanlaTra.Policy.Dataflow
{
    using System;
    using System.Xml;
    using Common.Model;
    using Common.Policy;
    using Common.Policy.Dataflow;
    using Common.TeamServerMessages.Finding.Event;
    using Common.Utilities;

    public class SourceRule : Rule, IAssessRuleInfo
    {
        public InputOriginSourceType SourceType;
        public string SourceName;
        public string[] Tags;
        public StackDenylist StackDenylist;
        public bool IsDeserializer;
        public DataPointer Target;
        public OperationType Operation;

        public SourceRule(string name, CommonRuleDetails ruleDetails, string[] tags, StackDenylist stackDenylist, DataPointer target, bool isDeserializer = false, InputOriginSourceType type = InputOriginSourceType.UNKNOWN, string sourceName = null, OperationType operation = OperationType.None)
            : base(name, RuleType.Assessment, ruleDetails)
        {
            this.Tags = tags;
            this.StackDenylist = stackDenylist;
            this.IsDeserializer = isDeserializer;
            this.SourceType = type;
            this.SourceName = sourceName;
            this.Target = target;
            this.Operation = operation;
            // The description falls back to "R" when Target is null or its ToString yields null.
            this.AssessTargetDescription = this.Target?.ToString() ?? "R";
        }

        public static SourceRule CreateFromXml(XmlNode node)
        {
            var name = XmlUtils.GetAttributeValue(node, "name");
            var ruleDetails = CommonRuleDetails.CreateFromXml(node);

            var deserializer = node.Attributes["deserializer"]?.Value ?? "false";
            // The TryParse result is ignored, so a value such as "yes" leaves isDeserializer false
            // rather than failing.
            bool.TryParse(deserializer, out bool isDeserializer);

            // When CreateTarget yields null, the rule targets the method's return value.
            var target = DataPointer.CreateTarget(XmlUtils.GetAttributeValue(node, "target")) ??
                         new DataPointer("target", DataPointerType.Return);

            var type = XmlUtils.GetAttributeValue(node, "sourceType");
            var sourceType = InputOriginSourceType.UNKNOWN;

            try
            {
                // The parse is case-insensitive. Any exception is swallowed and leaves the source
                // type UNKNOWN. This covers a missing attribute, where Enum.Parse gets null, and a
                // name that is not in the enum.
                sourceType = (InputOriginSourceType)Enum.Parse(typeof(InputOriginSourceType), type, true);
            }
            catch { }

            var sourceName = XmlUtils.GetAttributeValue(node, "sourceName");
            var tags = EventTags.CreateTagListFromXml(node, "tags");
            var stackDenylist = Sensors.Policy.StackDenylist.CreateFromXml(node);
            var operation = OperationHelper.GetOperationFromXml(node);
            return new SourceRule(name, ruleDetails, tags, stackDenylist, target, isDeserializer, sourceType, sourceName, operation);
        }

        #region Assessment properties
        public SensorEventType AssessEventType => SensorEventType.PROPAGATION;
        public string AssessEventTypeDescription => "CREATION";
        public string AssessSourceDescription => null;
        /// <summary>
        /// Set only in the constructor.
        /// </summary>
        public string AssessTargetDescription { get; private set; }

        #endregion

        public override string ActionCategory => "SourceRule";
    }
}
