/*
 * Prints the environment config path through a single parameterless method.
 */
namespace LanlaTra.Utilities
{
	public interface IEnvironmentConfigPathPrinter
	{
		void Print();
	}
}
