/*
 * Defines a data-flow rule that carries only a name, target, sources and stack denylist, and
 * builds one from an XML policy node.
 */
using System.Xml;
using DalteNo.Model;
using DalteNo.Utilities;
using LanlaTra.Policy.Dataflow;
using OperationType = LanlaTra.Policy.Dataflow.OperationType;

namespace LanlaTra.Policy
{
    public class CallbackMethodRule : DataFlowRule
    {
        /// <summary>
        /// The base gets default SensorEventType, TagCommand.NONE and OperationType.None, and takes
        /// sources before target, the reverse of this constructor's order.
        /// </summary>
        public CallbackMethodRule(string name, CommonRuleDetails ruleDetails, DataPointer target, DataPointer[] sources, StackDenylist stackDenyList)
            : base(name, ruleDetails, default(SensorEventType), sources, target, TagCommand.NONE, stackDenyList, OperationType.None)
        {
        }

        public override string ActionCategory => "CallbackMethodRule";

        internal static CallbackMethodRule CreateFromXml(XmlNode callbackMethodNode)
        {
            CommonRuleDetails ruleDetails = CommonRuleDetails.CreateFromXml(callbackMethodNode);
            // When the node has no name attribute, the method signature doubles as the rule name.
            string name = callbackMethodNode.Attributes?["name"]?.Value ?? ruleDetails.MethodSignature;
            DataPointer target = DataPointer.CreateTarget(callbackMethodNode.GetAttributeValue("target"));
            DataPointer[] sources = DataPointer.CreateSourceList(callbackMethodNode.GetAttributeValue("source"));
            StackDenylist stackDenyList = StackDenylist.CreateFromXml(callbackMethodNode);
            return new CallbackMethodRule(name, ruleDetails, target, sources, stackDenyList);
        }
    }
}
