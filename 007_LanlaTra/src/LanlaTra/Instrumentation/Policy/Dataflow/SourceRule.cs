using System.Xml;
using DalteNo.Model;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using DalteNo.Utilities;
using LanlaTra.Instrumentation.Policy.Dataflow;

namespace LanlaTra.Instrumentation.Policy.DataFlow
{
    /// <summary>
    /// Represents a rule result detection of an origin of untrusted user input.
    /// </summary>
    public class SourceRule : Rule, IAssessRuleInfo
    {
        /// <summary>
        /// The translated source type, as defined in TS ("Cookies", "QueryString", etc.).
        /// </summary>
        public InputOriginSourceType SourceType;

        public SensorEventType AssessEventType
        {
            // Sources report as PROPAGATION; the CREATION description below marks where the
            // tracked value starts.
            get { return SensorEventType.PROPAGATION; }
        }

        /// <summary>
        /// Description for how the rule identified the event, passed to TeamServer.
        /// </summary>
        public string AssessEventTypeDescription
        {
            get { return "CREATION"; }
        }

        /// <summary>
        /// Description of the source information from which the rule detected the event, passed to TeamServer.
        /// </summary>
        public string AssessSourceDescription
        {
            // Always null, so no source description is sent with source events.
            get { return null; }
        }

        /// <summary>
        /// Original specified name for this input (passed over from sensor event).
        /// </summary>
        public string SourceName;

        /// <summary>
        /// All tags that need to be applied to source parameters in the case this rule fires.
        /// </summary>
        public EventTag[] Tags;

        public StackDenylist StackDenylist;

        /// <summary>
        /// Is/was the sourceMethod observed being a deserializer? This is used in the collected message output.
        /// </summary>
        public bool IsDeserializer;

        /// <summary>
        /// Return value, or collection/string accessed?
        /// </summary>
        public DataPointer Target;

        /// <summary>
        /// Operation
        /// </summary>
        public OperationType Operation;

        /// <summary>
        /// Description of where the source was identified (where the rule acted on the value).
        /// </summary>
        public string AssessTargetDescription { get; private set; }

        /// <summary>
        /// Generates a source rule that can pick up direct return samples (not XML-defined sources or collection tracking).
        /// </summary>
        /// <param name="name">Specified name of the source rule.</param>
        /// <param name="ruleDetails">Details about the rule (mostly signature metadata).</param>
        /// <param name="tags">Event tags that define the tag context created by this rule to indicate user filtered input.</param>
        /// <param name="stackDenylist">Details about what methods NOT to perform the rule on.</param>
        /// <param name="target">Where is the source taint originating from (method return, collection).</param>
        /// <param name="isDeserializer">determines whether the source is a deserializer </param>
        /// <param name="type">source origin type (Bodies, QueryString, Headers etc)</param>
        /// <param name="sourceName">parameter value for target</param>
        /// <param name="operation">operation for the source rule</param>
        public SourceRule(string name, CommonRuleDetails ruleDetails, EventTag[] tags, StackDenylist stackDenylist,
            DataPointer target, bool isDeserializer = false, InputOriginSourceType type = InputOriginSourceType.UNKNOWN,
            string sourceName = null, OperationType operation = OperationType.None)
            : base(name, RuleType.Assessment, ruleDetails)
        {
            SourceType = type;

            Tags = tags;
            StackDenylist = stackDenylist;
            SourceName = sourceName;
            IsDeserializer = isDeserializer;

            Target = target;
            // "R" is used as the description when no target is given.
            AssessTargetDescription = Target?.ToString() ?? "R";

            Operation = operation;
        }

        /// <summary>
        /// Override for action category, used in statistic counting.
        /// </summary>
        public override string ActionCategory
        {
            get
            {
                return "SourceRule";
            }
        }

        /// <summary>
        /// Creates (and verifies the validity of) the build of a new source rule from XML.
        /// </summary>
        /// <param name="node">XML defining a source rule.</param>
        /// <returns>New source rule.</returns>
        public static SourceRule CreateFromXml(XmlNode node)
        {
            var name = XmlUtils.GetAttributeValue(node, "name");
            var ruleDetails = CommonRuleDetails.CreateFromXml(node);

            var startingTagAttr = node.Attributes["deserializer"];
            var deserializerStr = startingTagAttr?.Value ?? "false";
            // TryParse failure leaves isDeserializer false, so malformed values act like an absent
            // attribute.
            bool.TryParse(deserializerStr, out var isDeserializer);

            var target = DataPointer.CreateTarget(XmlUtils.GetAttributeValue(node, "target"));
            // A missing or unparsable target falls back to the method return.
            if (target is null)
            {
                // create default target
                target = new DataPointer("target", DataPointerType.Return);
            }

            var sourceTypeAsStr = XmlUtils.GetAttributeValue(node, "sourceType");
            var type = InputOriginSourceType.UNKNOWN;
            try
            {
                // Case-insensitive. A missing or unknown value throws and is swallowed, so the
                // type stays UNKNOWN.
                type = (InputOriginSourceType)System.Enum.Parse(typeof(InputOriginSourceType), sourceTypeAsStr, true);
            }
            catch
            {
            }

            var sourceName = XmlUtils.GetAttributeValue(node, "sourceName");

            var tags = EventTagStringConverter.CreateTagListFromXml(node, "tags");
            var stackDenylist = StackDenylist.CreateFromXml(node);
            var operation = OperationHelper.GetOperationFromXml(node);

            return new SourceRule(name, ruleDetails, tags, stackDenylist, target, isDeserializer, type, sourceName, operation);
        }
    }
}
