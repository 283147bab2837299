/*
 * Represents a rule that marks a method's data as newly introduced input. It carries the tags to
 * apply, the target pointer, a stack denylist, an input-origin type and name, a deserializer flag
 * and an operation. It reports as a PROPAGATION event described as "CREATION", with no source
 * description. CreateFromXml fills every field from one XML element and supplies defaults for the
 * optional attributes.
 */
using System;
using System.Xml;
using DalteNo.Model;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using DalteNo.Utilities;

namespace LanlaTra.Instrumentation.Policy.Dataflow
{
    public class SourceRule : Rule, IAssessRuleInfo
    {
        public InputOriginSourceType  SourceType;
        public string                 SourceName;
        public EventTag[]             Tags;
        public StackDenylist          StackDenylist;
        public bool                   IsDeserializer;
        public DataPointer            Target;
        public OperationType          Operation;

        public SourceRule(
            string name,
            CommonRuleDetails ruleDetails,
            EventTag[] tags,
            StackDenylist stackDenylist,
            DataPointer target,
            bool isDeserializer = false,
            InputOriginSourceType type = InputOriginSourceType.UNKNOWN,
            string sourceName = null,
            OperationType operation = OperationType.None) : base(name, RuleType.Assessment, ruleDetails)
        {
            Tags            = tags;
            StackDenylist   = stackDenylist;
            Target          = target;
            SourceType      = type;
            SourceName      = sourceName;
            IsDeserializer  = isDeserializer;
            Operation       = operation;
            // Computed once at construction, so later changes to Target do not update it; a null
            // target is described as "R".
            AssessTargetDescription = Target?.ToString() ?? "R";
        }

        public SensorEventType AssessEventType => SensorEventType.PROPAGATION;
        public string AssessEventTypeDescription => "CREATION";
        public string AssessSourceDescription => null;
        public string AssessTargetDescription { get; private set; }

        public override string ActionCategory => nameof(SourceRule);

        public static SourceRule CreateFromXml(XmlNode node)
        {
            string name = XmlUtils.GetAttributeValue(node, "name");
            CommonRuleDetails ruleDetails = CommonRuleDetails.CreateFromXml(node);

            // A missing attribute reads as "false", and a value that bool.TryParse rejects also
            // leaves deserializer false.
            var isDeserializerAttribute = node.Attributes["deserializer"];
            var isDeserializer = isDeserializerAttribute?.Value ?? "false";
            bool.TryParse(isDeserializer, out var deserializer);

            var target = DataPointer.CreateTarget(XmlUtils.GetAttributeValue(node, DataPointer.PointerTarget));
            // Without a target attribute the rule targets the return value, so rules built from
            // XML never pass a null target.
            target ??= new DataPointer(DataPointer.PointerTarget, DataPointerType.Return);

            string sourceTypeString = XmlUtils.GetAttributeValue(node, "sourceType");

            InputOriginSourceType sourceType = InputOriginSourceType.UNKNOWN;

            try
            {
                // The parse ignores case. A missing or unrecognised sourceType throws, and the
                // empty catch keeps UNKNOWN.
                sourceType = (InputOriginSourceType)Enum.Parse(typeof(InputOriginSourceType), sourceTypeString, true);
            }
            catch { }
            string sourceName = XmlUtils.GetAttributeValue(node, "sourceName");

            // The tags, stack denylist and operation all come from the same element's attributes
            // or children.
            var tags = EventTagStringConverter.CreateTagListFromXml(node);
            var stackDenylist = StackDenylist.CreateFromXml(node);
            OperationType operation = OperationHelper.GetOperationFromXml(node);

            return new SourceRule(name, ruleDetails, tags, stackDenylist, target, deserializer, sourceType, sourceName, operation);
        }
    }
}
