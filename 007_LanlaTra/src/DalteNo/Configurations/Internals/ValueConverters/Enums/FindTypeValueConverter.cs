/*
 * Enum converter for X509FindType that uses the base's case-insensitive parse and defaults to
 * FindBySerialNumber.
 */
using System.Security.Cryptography.X509Certificates;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class FindTypeValueConverter : BaseEnumValueConverter<X509FindType>
    {
        protected override X509FindType GetDefaultEnumValue()
        {
            return X509FindType.FindBySerialNumber;
        }
    }
}
