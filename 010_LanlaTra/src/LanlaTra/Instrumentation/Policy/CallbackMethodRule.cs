/*
 * Builds a dataflow rule from a callback method XML node, copying data from the given sources to a
 * target, with the event type fixed to PROPAGATION, no tag command and no operation type. Name,
 * pointers, stack deny list and an optional rule type are read from the node's attributes.
 */
using System;
using System.Xml;

using DalteNo.Model;
using DalteNo.Utilities;
using LanlaTra.Instrumentation.Policy.Dataflow;

namespace LanlaTra.Instrumentation.Policy
{
    public class CallbackMethodRule : DataflowRule
    {
        /// <summary>
        /// Only the name, details, pointers, deny list and rule type vary; the other base arguments
        /// are fixed for every callback rule.
        /// </summary>
        public CallbackMethodRule(string name, CommonRuleDetails ruleDetails, DataPointer target, DataPointer[] sources, StackDenylist stackDenyList, RuleType ruleType = RuleType.Assessment) : base(name, ruleDetails, SensorEventType.PROPAGATION, sources, target, TagCommand.NONE, stackDenyList, OperationType.None, ruleType)
        {
        }

        public override string ActionCategory => "CallbackMethodRule";

        internal static CallbackMethodRule CreateFromXml(XmlNode callbackMethodNode)
        {
            var ruleDetails = CommonRuleDetails.CreateFromXml(callbackMethodNode);

            var name = callbackMethodNode.Attributes?["name"]?.Value;
            //methodSignature is used as a fallback for callbackMethods with an absent name
            name = name ?? ruleDetails.MethodSignature;

            var target = DataPointer.CreateTarget(XmlUtils.GetAttributeValue(callbackMethodNode, "target"));
            var sources = DataPointer.CreateSourceList(XmlUtils.GetAttributeValue(callbackMethodNode, "source"));
            var denyList = StackDenylist.CreateFromXml(callbackMethodNode);

            var ruleTypeStr = XmlUtils.GetAttributeValue(callbackMethodNode, "type");
            // Enum.TryParse without the ignore-case flag is case sensitive, so a type value that
            // does not match a RuleType member exactly, or is absent, falls through to the
            // constructor default of Assessment.
            if (!string.IsNullOrEmpty(ruleTypeStr)
                && Enum.TryParse(ruleTypeStr, out RuleType ruleType))
            {
                return new CallbackMethodRule(name, ruleDetails, target, sources, denyList, ruleType);
            }

            return new CallbackMethodRule(name, ruleDetails, target, sources, denyList);
        }
    }
}
