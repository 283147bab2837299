/*
 * Turns a rule's data pointer into a delegate that picks the target object out of a data flow
 * context: the this object, the return value, or a parameter by index. The this and return
 * selectors are shared static delegates, while each parameter selector is a new closure over the
 * pointer.
 */
using System;
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.Policy.Dataflow;
using DalteNo.Policy.InstrumentationRegistry;
using DalteNo.Policy.InstrumentationRegistry.Signatures;
using DalteNo.ProfilerMessages;
using LanlaTra.Assess.DataFlow.Propagation;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Actions
{
    /// <summary>
    /// A utility class for building actions from rules
    /// </summary>
    public static class RuleActionMapUtil
    {
		public static SelectTargetDelegate BuildSelectTargetFunction(DataPointer targetPointer)
		{
			if (targetPointer.Type == DataPointerType.This)
			{
				return SelectThis;
			}

			if (targetPointer.Type == DataPointerType.Return)
			{
				return SelectReturn;
			}

			if (targetPointer.Type == DataPointerType.Parameter)
			{
				return (ref DataFlowContext context) =>
				{
					// An index past the end yields null instead of throwing; with two parameters,
					// index 2 selects nothing.
					if (targetPointer.ParameterIndex >= context.ParamArray.Length)
					{
						return null;
					}

					return context.ParamArray[targetPointer.ParameterIndex];
				};
			}

			// Any other pointer type gets a selector that always returns null.
			return (ref DataFlowContext context) => null;
			
		}

		private static readonly SelectTargetDelegate SelectThis = (ref DataFlowContext context) => context.ThisObject;
        private static readonly SelectTargetDelegate SelectReturn = (ref DataFlowContext context) => context.ReturnObject;
    }
}
