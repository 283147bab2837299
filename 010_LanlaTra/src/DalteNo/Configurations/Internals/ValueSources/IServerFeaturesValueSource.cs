using DalteNo.TeamServerMessages.ServerStartup;

namespace DalteNo.Configurations.Internals.ValueSources
{
    /// <summary>
    /// Receives the feature set sent by the server at startup.
    /// </summary>
    public interface IServerFeaturesValueSource : IValueSource
    {
        void UpdateServerFeatures(Features serverFeatures);
    }
}
