using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.AspNet.Assess.FileAnalysis.ServerConfig;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ServerConfigRules
{
    /// <summary>
    /// A check of the server's applicationHost.config together with the application's web.config.
    /// </summary>
    public interface IServerConfigRule
    {
        string Id { get; }
        FindingSensors Evaluate(IApplicationHostConfig serverConfig, IWebConfigFile webConfig);
    }
}
