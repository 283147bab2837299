/*
 * Defines a dataflow rule of the PROPAGATION event type. It is built from a policy XML node that
 * supplies a tag command, source and target pointers, a stack denylist and an optional operation.
 */
using DalteNo.Logs;
using DalteNo.Utilities;
using System;
using System.Xml;
using DalteNo.Model;

namespace LanlaTra.Policy.Dataflow
{
	public class PropagatorRule : DataFlowRule
	{
		public override string ActionCategory
		{
			get
			{
				return "PropagatorRule";
			}
		}

		public PropagatorRule(CommonRuleDetails ruleDetails, DataPointer[] sources, DataPointer target, TagCommand command,  StackDenylist stackDenyList, OperationType operation = OperationType.None) :
			base(ruleDetails.MethodSignature, ruleDetails, SensorEventType.PROPAGATION, sources, target, command, stackDenyList, operation)
		{
		}

		/// <summary>
		/// Sources are null when the 'source' attribute value is null or empty, and the target is
		/// null in the same case for 'target'. This check catches rules that lack either end.
		/// </summary>
		public bool IsValid()
		{
			if (Sources == null)
				return false;

			if (Target == null)
				return false;

			return true;
		}

		public static PropagatorRule CreateFromXml(XmlNode node)
		{
			var ruleDetails = CommonRuleDetails.CreateFromXml(node);

			var value = node.Attributes["command"].Value;
			if (string.IsNullOrEmpty(value))
				throw new ArgumentException("PropagatorRule is missing command.");

			// Enum.Parse is case-sensitive here and throws on a name that is not a TagCommand
			// member.
			var command = (TagCommand)Enum.Parse(typeof(TagCommand), value);
			var sources = DataPointer.CreateSourceList(node.GetAttributeValue("source"));
			var target = DataPointer.CreateTarget(node.GetAttributeValue("target"));

			var stackDenyList = StackDenylist.CreateFromXml(node);

            var operation = OperationHelper.GetOperationFromXml(node);

			return new PropagatorRule(ruleDetails, sources, target, command, stackDenyList, operation);
		}
	}
}
