/*
 * Answers config lookups from the most recently supplied server Features, which
 * SettingToConfigMapper maps to config keys. Before any update, or when the mapper finds no
 * setting or returns null, the lookup misses. Each update raises a source-changed notification
 * with null event args.
 */
using System.Diagnostics.CodeAnalysis;
using DalteNo.Configurations.Internals.Helpers;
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

        public override bool TryGetValue(string key, [NotNullWhen(true)] out string value)
        {
            if (_serverFeatures != null)
            {
                var result = SettingToConfigMapper.TryGetServerSettingForConfigKey(key, _serverFeatures, out var s);
                if (result && s != null)
                {
                    value = s;
                    return true;
                }
            }

            value = null;
            return false;
        }
    }
}
