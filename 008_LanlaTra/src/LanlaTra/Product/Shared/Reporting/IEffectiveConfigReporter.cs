/*
 * Declares a reporter with a single parameterless Start method and no return value.
 */
namespace LanlaTra.Product.Shared.Reporting
{
    public interface IEffectiveConfigReporter
    {
        void Start();
    }
}
