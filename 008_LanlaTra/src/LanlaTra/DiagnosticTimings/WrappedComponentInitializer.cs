/*
 * Wraps a ComponentInitializer so the whole Initialize call is recorded as one
 * ComponentInitializer.Initialize step on the current startup profiler. Feature config, app
 * creation settings and policy pass through unchanged.
 */
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Policy;
using LanlaTra.Startup;

namespace LanlaTra.DiagnosticTimings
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
            using (StartupTelrarioMiniProfiler.Current.Step("ComponentInitializer.Initialize"))
            {
                _componentInitializer.Initialize(featureConfig, appCreationSettings, policy);
            }
        }
    }
}
