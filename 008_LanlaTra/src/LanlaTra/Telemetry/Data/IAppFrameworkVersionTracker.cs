/*
 * Records an application framework type through a single method.
 */
using LanlaTra.Model;

namespace LanlaTra.Telemetry.Data
{
    public interface IAppFrameworkVersionTracker
    {
        void AddFramework(AppFrameworkType appFrameworkType);
    }
}
