/*
 * Builds pass-through rules from policy XML and writes them back as XML. CreateFromXml reads the
 * common details first and, for an enabled rule, the command, source list, target and operation. A
 * disabled rule gets null sources and target, which IsValid reports as invalid.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using DalteNo.Utilities;
using DalteNo.Model;

namespace DalteNo.Policy.Dataflow
{
    // This rule is used for pass-through or dataflow methods. These methods have both an input and output.
    // For example, the simple method "String.TrimWhitepace(this String)" has an input and return value.
    // If String.TrimWhitepace is called on a tracked string, it's resulting trimmed value would also be tracked.
    public class PropagatorRule : DataFlowRule
    {
        public PropagatorRule(CommonRuleDetails ruleDetails, DataPointer[] sources, DataPointer target, TagCommand command,
                        OperationType operation = OperationType.None)
            : base(ruleDetails.MethodSignature, ruleDetails, SensorEventType.PROPAGATION, sources, target, command, operation)
        {
        }

        /// <summary>
        /// Only checks that sources and target are present, so every disabled rule built by
        /// CreateFromXml fails here.
        /// </summary>
        public bool IsValid()
        {
            if (Sources == null)
            {
                return false;
            }
            if (Target == null)
            {
                return false;
            }

            return true;
        }

        public static PropagatorRule CreateFromXml(XmlNode node)
        {
            CommonRuleDetails details = CommonRuleDetails.CreateFromXml(node);
            if (!details.Enabled)
            {
                return new PropagatorRule(details, null, null, TagCommand.NONE);
            }

            string command = node.Attributes["command"].Value;
            if (string.IsNullOrEmpty(command))
            {
                throw new ArgumentException("PropagatorRule is missing command.");
            }

            // Enum.Parse is case-sensitive and throws for a name that is not a TagCommand member,
            // so a bad command aborts loading this rule.
            TagCommand tag = (TagCommand)Enum.Parse(typeof(TagCommand), command);
            var sources = DataPointer.CreateSourceList(XmlUtils.GetAttributeValue(node, "source"));
            var target = DataPointer.CreateTarget(XmlUtils.GetAttributeValue(node, "target"));
            var operation = OperationHelper.GetOperationFromXml(node);
            return new PropagatorRule(details, sources, target, tag, operation);
        }

        /// <summary>
        /// Command is written with Enum.GetName so CreateFromXml can parse it back; a null
        /// operation attribute is left out by XElement.
        /// </summary>
        internal XElement ToXElement()
        {
            XElement root = new XElement("method",
                new XAttribute("type", AssessEventTypeDescription),
                new XAttribute("command", Enum.GetName(typeof(TagCommand), Command)),
                new XAttribute("source", DataPointer.GetSourcesAsString(Sources)),
                Target.ToXAttribute(),
                OperationHelper.ToXAttribute(Operation));

            // Common attributes and child elements are appended after the rule-specific ones.
            RuleDetails.AddXAttributes(root);
            RuleDetails.AddXElements(root);

            return root;
        }
    }
}
