/*
 * Gives access to a function descriptor object: its id, full name and short name, its trigger
 * parameter, and all its parameters as parameter accessors.
 */
using System.Collections.Generic;

namespace LanlaTra.Utilities.Reflection.AzureFunctions
{
	public interface IFunctionDescriptorAccessor : IObjectAccessor
	{
		string Id { get; }
		string FullName { get; }
		string ShortName { get; }
		IParameterDescriptorAccessor TriggerParameterDescriptor { get; }
		IEnumerable<IParameterDescriptorAccessor> Parameters { get; }
	}
}
