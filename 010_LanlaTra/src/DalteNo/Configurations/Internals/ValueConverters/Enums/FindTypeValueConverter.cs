/*
 * Sets FindBySerialNumber as the default X509FindType value, exposed through the base class's
 * GetDefaultValue and Format.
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
