/*
 * Declares a parameterless factory that creates an IAgeDecider.
 */
namespace LanlaTra.Logs.Upkeep
{
    public interface IAgeDeciderFactory
    {
        IAgeDecider Create();
    }
}
