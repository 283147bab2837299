/*
 * Prints environment config paths through its single Print call.
 */
namespace LanlaTra.Utilities
{
    public interface IEnvironmentConfigPathPrinter
    {
        void Print();
    }
}
