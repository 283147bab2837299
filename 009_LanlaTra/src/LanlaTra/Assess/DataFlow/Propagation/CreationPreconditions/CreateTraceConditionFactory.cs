/*
 * Chooses which preconditions guard trace creation for a propagator rule, based on its tag command
 * and on the type, method and signature it describes. Stateless conditions are held in fields and
 * handed out to every rule, while the server-variable value check is built per rule because it
 * takes the rule's first parameter type. Unless the rule is a StringBuilder replace, the event
 * limit check comes first, and extra checks are added for NameValueCollection string getters, the
 * BaseGetKey lookup and XmlReader name getters.
 */
using System.Collections.Generic;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;

namespace LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions
{

	/// <summary>
	/// Creates and caches instances of IBeforeCreateTraceCondition
	/// </summary>
	public class CreateTraceConditionFactory
	{
		private readonly IBeforeCreateTraceCondition alwaysCondition = new AlwaysPropagate();
		private readonly IBeforeCreateTraceCondition eventLimitCondition = new EventLimitReached();
		private readonly IBeforeCreateTraceCondition ignoreHostHeader = new IgnoreHostHeader();
		private readonly IBeforeCreateTraceCondition ignoreNumericServerVariables = new IgnoreNumericServerVariablesForString();
		private readonly IBeforeCreateTraceCondition ignoreServerVariableKeys = new IgnoreServerVariableKeys();
		private readonly IBeforeCreateTraceCondition ignoreInternedStrings = new IgnoreInternedStrings();

		public IBeforeCreateTraceCondition Create(PropagatorRule rule)
		{
			switch (rule.Command)
			{
				// Replace rules bypass every other check, including the event limit.
				case TagCommand.SB_REPLACE:
					return this.alwaysCondition;
			}

			var conditions = new List<IBeforeCreateTraceCondition>();
			conditions.Add(this.eventLimitCondition);
			var isNvc = rule.SigInfo.ClassType == "System.Collections.Specialized.NameValueCollection";
			if (isNvc)
			{
				if (rule.SigInfo.ReturnType == "System.String" || rule.SigInfo.ReturnType == "System.String[]")
				{
					if (rule.SigInfo.ParameterTypes.Length > 0)
					{
						conditions.Add(new IgnoreSafeServerVariableValues(rule.SigInfo.ParameterTypes[0]));
						// The host header check applies only to the overload whose single
						// parameter is a string key.
						if (rule.SigInfo.ParameterTypes.Length == 1 && rule.SigInfo.ParameterTypes[0] == "System.String")
						{
							conditions.Add(this.ignoreHostHeader);
						}
					}

					// Numeric filtering is skipped for the key array getter and for methods
					// returning string arrays.
					if (rule.SigInfo.MethodName != "get_AllKeys" && rule.SigInfo.ReturnType == "System.String")
					{
						conditions.Add(this.ignoreNumericServerVariables);
					}
				}
			}

			// System.String System.Collections.Specialized.NameObjectCollectionBase.BaseGetKey(System.Int32)
			if (rule.MethodSignature == "System.String System.Collections.Specialized.NameObjectCollectionBase.BaseGetKey(System.Int32)")
			{
				conditions.Add(this.ignoreServerVariableKeys);
			}

			if (rule.SigInfo.ClassType == "System.Xml.XmlReader" && (rule.SigInfo.MethodName == "get_LocalName" || rule.SigInfo.MethodName == "get_Name"))
			{
				conditions.Add(this.ignoreInternedStrings);
			}

			// When nothing beyond the event limit matched, that shared instance is returned
			// directly instead of being wrapped in a one-element composite.
			if (conditions.Count == 1)
			{
				return conditions[0];
			}

			IBeforeCreateTraceCondition returnValue = new CompositeBeforeCreateTraceCondition(conditions);
			return returnValue;
		}
	}
}
