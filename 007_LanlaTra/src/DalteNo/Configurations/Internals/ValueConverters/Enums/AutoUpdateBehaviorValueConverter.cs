/*
 * Enum converter for AutoUpdateBehavior that uses the base's case-insensitive parse and defaults
 * to Startup.
 */
using DalteNo.Configurations.Enums;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class AutoUpdateBehaviorValueConverter : BaseEnumValueConverter<AutoUpdateBehavior>
    {
        protected override AutoUpdateBehavior GetDefaultEnumValue()
        {
            return AutoUpdateBehavior.Startup;
        }
    }
}
