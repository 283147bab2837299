/*
 * Runs component initialization inside a startup profiler step named
 * ComponentInitializer.Initialize and passes all three arguments through unchanged.
 */
using DalteNo.DiagnosticTimings;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Startup;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedComponentInitializer : IComponentInitializer
    {
        private readonly ComponentInitializer _componentInitializer;

        public WrappedComponentInitializer(ComponentInitializer componentInitializer)
        {
            _componentInitializer = componentInitializer;
        }

        public void Initialize(
            ServerFeatureConfig featureConfig,
            AppCreationSettings appCreationSettings,
            AgentPolicy policy)
        {
            // When no startup profiler is current, the using target is null, which C# does not
            // dispose. Initialization still runs, just without timing.
            using (StartupTelrarioMiniProfiler.Current
                ?.Step("ComponentInitializer.Initialize"))
            {
                _componentInitializer.Initialize(featureConfig, appCreationSettings, policy);
            }
        }
    }
}
