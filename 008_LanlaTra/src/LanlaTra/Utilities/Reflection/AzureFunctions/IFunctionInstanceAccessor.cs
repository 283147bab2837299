/*
 * Gives access to a function instance: its trigger details as a string map, plus accessors for its
 * descriptor and its invoker.
 */
using System.Collections.Generic;

namespace LanlaTra.Utilities.Reflection.AzureFunctions
{
	public interface IFunctionInstanceAccessor : IObjectAccessor
	{
		IDictionary<string, string> TriggerDetails { get; }
		IFunctionDescriptorAccessor FunctionDescriptor { get; }
		IFunctionInvokerAccessor Invoker { get; }
	}
}
