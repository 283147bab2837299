/*
 * Enum converter for SecurityProtocolType that uses the base's case-insensitive parse and returns
 * the zero value as its default.
 */
using System.Net;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class SecurityProtocolTypeValueConverter : BaseEnumValueConverter<SecurityProtocolType>
    {
        protected override SecurityProtocolType GetDefaultEnumValue()
        {
            return (SecurityProtocolType)0; // SystemDefault, which netstandard2.0 does not name
        }
    }
}
