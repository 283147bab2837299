/*
 * Parses propagation rules from policy XML and writes them back. Each rule names source pointers,
 * a target pointer, a tag command and an optional operation, and takes the method signature from
 * CommonRuleDetails as its name. CreateFromXml returns a rule with null pointers and the NONE
 * command for disabled nodes, which IsValid then reports as invalid. ToXElement writes the type,
 * command, sources, target and operation plus the shared rule details.
 */
using DalteNo.Directives;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using DalteNo.Settings;
using DalteNo.Utilities;
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace DalteNo.Policy
{
    /// <summary>
    /// A method that transfers tags from the args to another arg or
    /// a return value.
    /// </summary>
    public class PropagatorRule : DataFlowRule
    {
        /// <summary>
        /// The rule name comes from ruleDetails.MethodSignature, so no separate name is passed in.
        /// </summary>
        public PropagatorRule(CommonRuleDetails ruleDetails,
                            DataPointer[] sources, DataPointer target, TagCommand command, OperationType operation = OperationType.None)
                            : base(ruleDetails.MethodSignature, ruleDetails, SensorEventType.PROPAGATION,
                            sources, target, command, operation) { }


        /// <summary>
        /// Declared new, so this version runs only when the call is made on a PropagatorRule-typed
        /// reference.
        /// </summary>
        public new bool IsValid()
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
            var ruleDetails = CommonRuleDetails.CreateFromXml(node);
            if (!ruleDetails.Enabled)
            {
                return new PropagatorRule(ruleDetails,
                                    null, null,
                                    TagCommand.NONE);
            }

            // A missing "command" attribute fails here on the null attribute; the check below only
            // catches an empty value.
            string commandAttribute = node.Attributes["command"].Value;
            if (string.IsNullOrEmpty(commandAttribute))
            {
                throw new ArgumentException("PropagatorRule is missing command.");
            }
            // Enum.Parse is case-sensitive here and throws ArgumentException for names that
            // TagCommand lacks.
            TagCommand command = (TagCommand)Enum.Parse(typeof(TagCommand), commandAttribute);

            // Either pointer may come back null when its attribute is empty, which leaves the rule
            // invalid.
            var sources = DataPointer.CreateSourceList(XmlUtils.GetAttributeValue(node, "source"));
            var target = DataPointer.CreateTarget(XmlUtils.GetAttributeValue(node, "target"));

            var operation = OperationHelper.GetOperationFromXml(node);

            return new PropagatorRule(ruleDetails,
                                    sources, target,
                                    command, operation);
        }

        internal XElement ToXElement()
        {
            // Expects Sources and Target to be set, as IsValid checks: Target is dereferenced and
            // a null source string cannot become an attribute value.
            XElement element = new XElement("method",
                                new XAttribute("type", AssessEventTypeDescription),
                                new XAttribute("command", Enum.GetName(typeof(TagCommand), Command)),
                                new XAttribute("source", DataPointer.GetSourcesAsString(Sources)),
                                Target.ToXAttribute(),
                                Operation.ToXAttribute());

            _ruleDetails.AddXAttributes(element);
            _ruleDetails.AddXElements(element);

            return element;
        }
    }
}
