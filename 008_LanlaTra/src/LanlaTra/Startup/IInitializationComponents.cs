/*
 * Groups the startup contracts: building the action map from a policy, deciding whether the
 * application is analyzed, initializing components, logging experiments, providing the policy,
 * initializing sensors, and sending the async server-start and application-start reports.
 */
namespace LanlaTra.Startup
{
    using System.Threading.Tasks;

    using DalteNo.SensorsMessages;
    using DalteNo.TeamServerMessages;
    using DalteNo.TeamServerMessages.AppCreate;
    using LanlaTra.Instrumentation.Policy;
    using LanlaTra.Model;

    public interface IActionMapCreator
    {
        void SetupMap(AgentPolicy policy);
    }

    public interface IAppAnalysisDecider
    {
        ApplicationStatus ShouldApplicationBeAnalyzed();
    }

    public interface IComponentInitializer
    {
        /// <summary>
        /// The feature config and creation settings taken here are of the same types that
        /// IServerStartReporter.Send and IApplicationStartReporter.Send return.
        /// </summary>
        void Initialize(global::DalteNo.TeamServerMessages.ServerFeatureConfig featureConfig, global::DalteNo.TeamServerMessages.AppCreate.AppCreationSettings appCreationSettings, AgentPolicy policy);
    }

    public interface IExperimentLogger
    {
        void Log();
    }

    public interface IPolicyProvider
    {
        AgentPolicy GetPolicy();
    }

    public interface ISensorsInitializer
    {
        /// <summary>
        /// Reports its result only as a bool, with no detail on what went wrong.
        /// </summary>
        bool Initialize();
    }

    public interface IApplicationStartReporter
    {
        Task<AppCreationSettings> Send();
    }

    public interface IServerStartReporter
    {
        Task<global::DalteNo.TeamServerMessages.ServerFeatureConfig> Send();
    }
}
