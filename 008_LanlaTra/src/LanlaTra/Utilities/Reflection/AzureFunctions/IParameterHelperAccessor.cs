/*
 * Gives access to the invoke parameters as an object array.
 */
namespace LanlaTra.Utilities.Reflection.AzureFunctions
{
	public interface IParameterHelperAccessor : IObjectAccessor
	{
		object[] InvokeParameters { get; }
	}
}
