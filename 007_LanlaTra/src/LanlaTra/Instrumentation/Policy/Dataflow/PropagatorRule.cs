using System;
using System.Xml;
using DalteNo.Model;
using DalteNo.Utilities;

namespace LanlaTra.Instrumentation.Policy.DataFlow
{
    /// <summary>
    /// Represents a rule that is placed on propagation from one gate to another. It can define how string builders,
    /// string concatenations, I/O operations, etc. handle input origins.
    /// </summary>
    public class PropagatorRule : DataFlowRule
    {
        /// <summary>
        /// Override for action category, used in statistic counting.
        /// </summary>
        public override string ActionCategory
        {
            get
            {
                return "PropagatorRule";
            }
        }

        /// <summary>
        /// Creates a new dataflow rule that identifies propagation.
        /// </summary>
        /// <param name="ruleDetails">Common rule details that apply to propagation.</param>
        /// <param name="sources">Source pointers define where propagation originates.</param>
        /// <param name="target">Target defines where the propagation ends up.</param>
        /// <param name="command">Tag command defines how to operate on the target value.</param>
        /// <param name="stackDenyList">Information about which methods this rule should not perform on.</param>
        /// <param name="operation">Operation categorization of this propagator</param>
        public PropagatorRule(CommonRuleDetails ruleDetails, DataPointer[] sources, DataPointer target, TagCommand command, StackDenylist stackDenyList, OperationType operation = OperationType.None)
            : base(ruleDetails.MethodSignature, ruleDetails, SensorEventType.PROPAGATION, sources, target, command, stackDenyList, operation, RuleType.Assessment)
        {
        }

        /// <summary>
        /// Verifies that things like source, target, etc. are not null.
        /// </summary>
        /// <returns>True if rule is valid.</returns>
        public bool IsValid()
        {
            // Both pointers can be null when the XML lacks source or target, since CreateFromXml
            // does not check them.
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

        /// <summary>
        /// Builds a new <see cref="PropagatorRule" /> from the xml given.
        /// </summary>
        /// <param name="node">The XML node containing the common rule attributes and dataflow attributes.</param>
        /// <returns>A new <see cref="PropagatorRule"/>.</returns>
        /// <exception cref="System.ArgumentException">If this was passed in a node defining a rule with no command on it.</exception>
        public static PropagatorRule CreateFromXml(XmlNode node)
        {
            var ruleDetails = CommonRuleDetails.CreateFromXml(node);
            // Throws NullReferenceException, not the documented ArgumentException, when the
            // command attribute is missing entirely; the check below covers only an empty value.
            var command = node.Attributes["command"].Value;

            if (string.IsNullOrEmpty(command))
            {
                throw new ArgumentException("PropagatorRule is missing command.");
            }

            // Enum.Parse here is case-sensitive and throws on names it does not recognize, which
            // aborts the rule.
            var tagCommand = (TagCommand)Enum.Parse(typeof(TagCommand), command);
            var sources = DataPointer.CreateSourceList(XmlUtils.GetAttributeValue(node, "source"));
            var target = DataPointer.CreateTarget(XmlUtils.GetAttributeValue(node, "target"));
            var stackDenyList = StackDenylist.CreateFromXml(node);
            var op = OperationHelper.GetOperationFromXml(node);

            // The method signature comes from ruleDetails; the base takes it separately as well.
            return new PropagatorRule(ruleDetails, sources, target, tagCommand, stackDenyList, op);
        }
    }
}
