/*
 * Gives access to a function invoker: it creates an instance, with or without a function instance,
 * lists parameter names and invokes asynchronously with arguments.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LanlaTra.Utilities.Reflection.AzureFunctions
{
	public interface IFunctionInvokerAccessor : IObjectAccessor
	{
		object CreateInstance();
		object CreateInstance(object functionInstance);
		IReadOnlyList<string> ParameterNames { get; }
		Task<object> InvokeAsync(object instance, object[] arguments);
	}
}
