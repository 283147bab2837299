/*
 * Sets SystemDefault as the default SecurityProtocolType value, exposed through the base class's
 * GetDefaultValue and Format.
 */
using System.Net;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class SecurityProtocolTypeValueConverter : BaseEnumValueConverter<SecurityProtocolType>
    {
        protected override SecurityProtocolType GetDefaultEnumValue()
        {
            return SecurityProtocolType.SystemDefault;
        }
    }
}
