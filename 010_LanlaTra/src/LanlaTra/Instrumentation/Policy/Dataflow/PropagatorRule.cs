/*
 * Represents a rule that moves tags from source data pointers to a target pointer for a method. It
 * is always an assessment rule that raises PROPAGATION events. CreateFromXml reads the common
 * details, command, source list, target, stack denylist and optional operation from one XML
 * element.
 */
using System;
using DalteNo.Model;
using DalteNo.Policy.Dataflow;
using DalteNo.Utilities;
using LanlaTra.Instrumentation.Policy;

namespace LanlaTra.Instrumentation.Policy.Dataflow
{
    public class PropagatorRule : DataflowRule
    {
        public override string ActionCategory => nameof(PropagatorRule);

        public PropagatorRule(
            CommonRuleDetails ruleDetails,
            DataPointer[] sources,
            DataPointer target,
            TagCommand command,
            StackDenylist stackDenyList,
            OperationType operation = OperationType.None)
            : base(
                ruleDetails.MethodSignature,
                ruleDetails,
                SensorEventType.PROPAGATION,
                sources,
                target,
                command,
                stackDenyList,
                operation,
                RuleType.Assessment) { }

        /// <summary>
        /// Checks only that both pointers are set, so callers can use it to discard rules lacking a
        /// source list or a target.
        /// </summary>
        public bool IsValid()
        {
            if (Sources == null) { return false; }

            if (Target == null) { return false; }

            return true;
        }

        public static PropagatorRule CreateFromXml(System.Xml.XmlNode node)
        {
            var ruleDetails = CommonRuleDetails.CreateFromXml(node);

            // The command attribute must exist and be non-empty. Enum.Parse here is case-sensitive
            // and throws for a name that is not in TagCommand.
            var commandStr = node.Attributes["command"].Value;
            if (string.IsNullOrEmpty(commandStr))
            {
                throw new ArgumentException("PropagatorRule is missing command.");
            }

            var command = (TagCommand) Enum.Parse(typeof(TagCommand), commandStr);
            var sources = DataPointer.CreateSourceList(XmlUtils.GetAttributeValue(node, DataPointer.PointerSource));
            var target  = DataPointer.CreateTarget(XmlUtils.GetAttributeValue(node, DataPointer.PointerTarget));

            var stackDenyList = StackDenylist.CreateFromXml(node);
            // A missing operation attribute yields OperationType.None.
            var operationType = OperationHelper.GetOperationFromXml(node);

            return new PropagatorRule(ruleDetails, sources, target, command, stackDenyList, operationType);
        }

    }
}
