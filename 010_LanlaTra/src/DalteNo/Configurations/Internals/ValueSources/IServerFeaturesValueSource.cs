/*
 * Value source whose values come from server features passed to UpdateServerFeatures.
 */
using DalteNo.TeamServerMessages.ServerStartup;
using DalteNo.TeamServerMessages;

namespace DalteNo.Configurations.Internals.ValueSources
{
    public interface IServerFeaturesValueSource : IValueSource
    {
        void UpdateServerFeatures(Features serverFeatures);
    }
}
