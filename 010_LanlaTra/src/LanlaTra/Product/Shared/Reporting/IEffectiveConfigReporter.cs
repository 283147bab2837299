
/*
 * Reporter of the effective configuration, with a single Start call.
 */
namespace LanlaTra.Product.Shared.Reporting
{
    public interface IEffectiveConfigReporter
    {
        void Start();
    }
}
