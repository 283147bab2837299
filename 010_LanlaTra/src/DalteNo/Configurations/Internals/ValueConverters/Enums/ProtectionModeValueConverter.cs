/*
 * Sets MONITORING as the default ProtectionMode value, exposed through the base class's
 * GetDefaultValue and Format.
 */
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class ProtectionModeValueConverter : BaseEnumValueConverter<ProtectionMode>
    {
        protected override ProtectionMode GetDefaultEnumValue()
        {
            return ProtectionMode.MONITORING;
        }
    }
}
