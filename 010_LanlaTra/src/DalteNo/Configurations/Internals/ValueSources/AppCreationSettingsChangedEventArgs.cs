/*
 * Event data that carries the app-creation settings in place before an update. The value is null
 * on the first update.
 */
using DalteNo.Configurations.Internals.Models;
using DalteNo.TeamServerMessages.AppCreate;

namespace DalteNo.Configurations.Internals.ValueSources
{
    public class AppCreationSettingsChangedEventArgs : SourceChangedEventArgs
    {
        public AppCreationSettings OldSettings { get; }

        public AppCreationSettingsChangedEventArgs(AppCreationSettings oldSettings)
        {
            OldSettings = oldSettings;
        }
    }
}
