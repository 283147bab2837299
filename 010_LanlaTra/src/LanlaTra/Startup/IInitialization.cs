/*
 * Declares the startup steps as separate contracts. The server and application start reporters
 * asynchronously return a feature config and app creation settings, and the policy provider
 * returns an agent policy. Component initialization takes exactly those three types, and the
 * action map creator takes the policy. Other contracts decide the application status, initialize
 * sensors returning a bool, and log experiments.
 */
using System.Threading.Tasks;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.ServerSupplementalData;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;

namespace LanlaTra.Startup
{
    public interface IActionMapCreator
    {
        void SetupMap(AgentPolicy policy);
    }

    public interface IAppAnalysisDecider
    {
        ApplicationStatus ShouldApplicationBeAnalyzed();
    }

    public interface IApplicationStartReporter
    {
        Task<AppCreationSettings> Send();
    }

    public interface IComponentInitializer
    {
        void Initialize(ServerFeatureConfig featureConfig, AppCreationSettings appCreationSettings, AgentPolicy policy);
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
        bool Initialize();
    }

    public interface IServerStartReporter
    {
        Task<ServerFeatureConfig> Send();
    }
}
