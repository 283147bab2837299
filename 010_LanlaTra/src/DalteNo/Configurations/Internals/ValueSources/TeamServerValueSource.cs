/*
 * Serves configuration values from the latest app-creation settings. TryGetValue maps each key
 * onto those settings through SettingToConfigMapper.
 */
using DalteNo.TeamServerMessages.AppCreate;

namespace DalteNo.Configurations.Internals.ValueSources
{
    public class TeamServerValueSource : ValueSource, ITeamServerValueSource
    {
        public AppCreationSettings AppCreationSettings { get; private set; }

        public void UpdateAppCreationSettings(AppCreationSettings appCreationSettings)
        {
            // The old settings are captured before being overwritten so the change event can
            // report them.
            var oldSettings = AppCreationSettings;
            AppCreationSettings = appCreationSettings;

            OnSourceChanged(new AppCreationSettingsChangedEventArgs(oldSettings));
        }

        public override bool TryGetValue(string key, out string value)
        {
            // Before the first update, every lookup misses and returns a null value.
            if (AppCreationSettings == null)
            {
                value = null;
                return false;
            }

            return Helpers.SettingToConfigMapper.GetAppSettingForConfigKey(key, AppCreationSettings, out value);
        }
    }
}
