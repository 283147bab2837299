/*
 * Keeps the latest server feature set. Each update replaces it and calls OnSourceChanged with
 * null, passing no previous value.
 */
using DalteNo.TeamServerMessages.ServerStartup;
using DalteNo.TeamServerMessages;

namespace DalteNo.Configurations.Internals.ValueSources
{
    public class ServerFeaturesValueSource : ValueSource, IServerFeaturesValueSource
    {
        private Features _serverFeatures;

        public void UpdateServerFeatures(Features serverFeatures)
        {
            _serverFeatures = serverFeatures;
            OnSourceChanged(null);
        }
    }
}
