/*
 * Declares a parameterless factory that creates an INativeRolloverDecider.
 */
namespace LanlaTra.Logs.Upkeep
{
    public interface INativeRolloverDeciderFactory
    {
        INativeRolloverDecider Create();
    }
}
