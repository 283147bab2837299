/*
 * Sets Startup as the default AutoUpdateBehavior value, exposed through the base class's
 * GetDefaultValue and Format.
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
