/*
 * Decorates the component initializer so each Initialize call runs inside a startup profiler step
 * named ComponentInitializer.Initialize. The feature config, app creation settings and policy are
 * passed through unchanged.
 */
using DalteNo.DiagnosticTimings;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Instrumentation.Policy;
using StackExchange.Profiling;

namespace LanlaTra.Startup
{
    public class WrappedComponentInitializer : IComponentInitializer
    {
        private readonly ComponentInitializer _componentInitializer;

        public WrappedComponentInitializer(ComponentInitializer componentInitializer)
        {
            _componentInitializer = componentInitializer;
        }

        public void Initialize(ServerFeatureConfig featureConfig, AppCreationSettings appCreationSettings, AgentPolicy policy)
        {
            // The step closes when the using block ends, including when initialization throws, so
            // its timing covers the whole inner call.
            using (StartupTelrarioMiniProfiler.Current.Step(nameof(ComponentInitializer) + "." + nameof(Initialize)))
            {
                _componentInitializer.Initialize(featureConfig, appCreationSettings, policy);
            }
        }
    }
}
