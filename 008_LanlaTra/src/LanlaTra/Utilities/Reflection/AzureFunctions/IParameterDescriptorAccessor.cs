/*
 * Gives access to a parameter's type and name, both as strings.
 */
namespace LanlaTra.Utilities.Reflection.AzureFunctions
{
    public interface IParameterDescriptorAccessor : IObjectAccessor
	{
		string Type { get; }
		string Name { get; }
	}
}
