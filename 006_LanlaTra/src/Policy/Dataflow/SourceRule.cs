/*
 * Describes a source rule, which names the method whose target value gets the listed tags, plus an
 * origin type and name. CreateFromXml reads a policy node and applies lenient defaults for absent
 * or bad attributes. The IAssessRuleInfo members expose a fixed NONE event type and "CREATION"
 * description, no source description, and the target's text form.
 */
using System;
using DalteNo.Model;
using DalteNo.Policy.Dataflow;
using System.Xml;
using DalteNo.TeamServerMessages.Finding.Event;
using DalteNo.Utilities;

namespace LanlaTra.Policy.Dataflow
{
    public class SourceRule : Rule, IAssessRuleInfo
    {
        public InputOriginSourceType SourceType;
        public string SourceName;
        public string[] Tags;
        public StackDenylist StackDenylist;
        public bool IsDeserializer;
        public DataPointer Target;
        public OperationType Operation;

        public DalteNo.Model.SensorEventType AssessEventType  => SensorEventType.NONE;
        public string AssessEventTypeDescription => "CREATION";
        public string AssessSourceDescription => null;
        public string AssessTargetDescription { get; private set; }

        public override string ActionCategory => "SourceRule";

        public SourceRule (string name, CommonRuleDetails ruleDetails, string[] tags, StackDenylist stackDenylist, DataPointer target, bool isDeserializer = false, InputOriginSourceType type = InputOriginSourceType.GENERIC, string sourceName = null, OperationType operation =OperationType.None ) :
            base(name, RuleType.Assessment, ruleDetails )
        {
            Tags = tags;
            StackDenylist = stackDenylist;
            SourceType = type;
            SourceName = sourceName;
            IsDeserializer = isDeserializer;
            Target = target;
            Operation = operation;
            // Falls back to "R" (the return value) when no target is given, the same default
            // CreateFromXml applies.
            this.AssessTargetDescription = (Target?.ToString() ?? "R");
        }

        public static SourceRule CreateFromXml( XmlNode node )
        {
            string name = XmlUtils.GetAttributeValue( node, "name" );
            CommonRuleDetails ruleDetails = CommonRuleDetails.CreateFromXml( node );
            // A missing or unparsable deserializer attribute leaves isDeserializer false, because
            // TryParse sets it to false on failure.
            bool.TryParse( node.Attributes["deserializer"]?.Value ?? "false", out var isDeserializer );

            // A missing target attribute means the return value.
            DataPointer target = DataPointer.CreateTarget( XmlUtils.GetAttributeValue( node, "target" ) ) ?? new DataPointer("target", DataPointerType.Return );
            string encoding = XmlUtils.GetAttributeValue( node, "sourceType" );
            InputOriginSourceType sourceType = InputOriginSourceType.GENERIC;
            // Parsing ignores case. A missing (null) or unknown sourceType throws inside the try,
            // and the value stays GENERIC.
            try
            {
                sourceType = (InputOriginSourceType)Enum.Parse(typeof(InputOriginSourceType), encoding, true );
            }
            catch { }

            string sourceName = XmlUtils.GetAttributeValue( node, "sourceName" );
            string[] tags = EventTags.CreateTagListFromXml( node, "tags" );
            StackDenylist stackDenyList = StackDenylist.CreateFromXml( node );

            // Nodes without an operation attribute get OperationType.None.
            OperationType operation = OperationHelper.GetOperationFromXml( node );
            
            return new SourceRule( name, ruleDetails, tags, stackDenyList, target, isDeserializer, sourceType, sourceName, operation );
        }
    }
}
