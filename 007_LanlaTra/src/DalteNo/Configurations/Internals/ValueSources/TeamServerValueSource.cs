/*
 * Answers config lookups from the latest AppCreationSettings, mapped to config keys by
 * SettingToConfigMapper, and misses every key until settings arrive. Each update raises a change
 * notification that carries the previous settings.
 */
using DalteNo.Configurations.Internals.Helpers;
using DalteNo.Configurations.Internals.Models;
using DalteNo.TeamServerMessages.AppCreate;

namespace DalteNo.Configurations.Internals.ValueSources
{
    public class TeamServerValueSource : ValueSource, ITeamServerValueSource
    {
        public AppCreationSettings AppCreationSettings { get; private set; }

        public void UpdateAppCreationSettings(AppCreationSettings appCreationSettings)
        {
            var oldSettings = AppCreationSettings;
            AppCreationSettings = appCreationSettings;
            // The previous settings are captured before the swap so that listeners can compare the
            // old values with the new ones. On the first update they are null.
            OnSourceChanged(new AppCreationSettingsChangedEventArgs(oldSettings));
        }

        public override bool TryGetValue(string key, out string value)
        {
            // Reading the property once into a local means the null check and the mapping both use
            // the same settings object, even if an update replaces it between them.
            var settings = AppCreationSettings;
            if (settings != null)
            {
                return SettingToConfigMapper.GetAppSettingForConfigKey(key, settings, out value);
            }

            value = null;
            return false;
        }
    }

    public class AppCreationSettingsChangedEventArgs : SourceChangedEventArgs
    {
        public AppCreationSettings OldSettings { get; }

        public AppCreationSettingsChangedEventArgs(AppCreationSettings oldSettings)
        {
            OldSettings = oldSettings;
        }
    }
}
