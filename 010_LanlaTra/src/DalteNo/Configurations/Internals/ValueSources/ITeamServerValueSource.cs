/*
 * Value source holding app creation settings, set through UpdateAppCreationSettings and read back
 * through the property.
 */
using DalteNo.TeamServerMessages.AppCreate;

namespace DalteNo.Configurations.Internals.ValueSources
{
    public interface ITeamServerValueSource : IValueSource
    {
        void UpdateAppCreationSettings(AppCreationSettings appCreationSettings);

        AppCreationSettings AppCreationSettings { get; }
    }
}
