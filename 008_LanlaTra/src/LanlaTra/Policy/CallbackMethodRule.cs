/*
 * Turns a callbackMethod XML node into a data-flow rule that always reports a PROPAGATION event
 * from the listed sources to the target, with no tag command and no operation type. The common
 * details, target, sources and stack denylist are each parsed from the same node.
 */
using System.Xml;
using DalteNo.Model;
using LanlaTra.Policy.Dataflow;
using DalteNo.Utilities;

namespace LanlaTra.Policy
{
	public class CallbackMethodRule : DataFlowRule
	{
		public CallbackMethodRule(
			string name
		, CommonRuleDetails ruleDetails
		, DataPointer target
		, DataPointer[] sources
		, StackDenylist stackDenyList
		) : base(name, ruleDetails, SensorEventType.PROPAGATION, sources, target, TagCommand.NONE, stackDenyList, OperationType.None)
		{
		}

		public override string ActionCategory => "CallbackMethodRule";

		/// <summary>
		/// Create a CallbackMethod rule object from an XML node containing rule parameters
		/// </summary>
		/// <param name="callbackMethodNode">XML node. Format: <callbackMethod name="..." target="..." source="..."/></param>
		/// <returns>CallbackMethodRule object</returns>
		internal static CallbackMethodRule CreateFromXml(XmlNode callbackMethodNode)
		{
			var commonDetails = CommonRuleDetails.CreateFromXml(callbackMethodNode);
			// With no name attribute, the rule takes the method signature as its name.
			var name = callbackMethodNode.Attributes?["name"]?.Value ?? commonDetails.MethodSignature;

			var target = DataPointer.CreateTarget(callbackMethodNode.GetAttributeValue("target"));
			var sources = DataPointer.CreateSourceList(callbackMethodNode.GetAttributeValue("source"));

			var stackDenyList = StackDenylist.CreateFromXml(callbackMethodNode);

			return new CallbackMethodRule(name, commonDetails, target, sources, stackDenyList);
		}
	}
}
