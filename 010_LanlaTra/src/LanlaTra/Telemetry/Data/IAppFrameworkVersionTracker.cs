/*
 * Records an application framework type for telemetry.
 */
using LanlaTra.Model;

namespace LanlaTra.Telemetry.Data
{
    public interface IAppFrameworkVersionTracker
    {
        void AddFramework(AppFrameworkType appFrameworkType);
    }
}
