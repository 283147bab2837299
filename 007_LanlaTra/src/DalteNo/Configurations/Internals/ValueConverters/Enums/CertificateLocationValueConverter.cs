/*
 * Enum converter for CertificateLocation that uses the base's case-insensitive parse and defaults
 * to None.
 */
using DalteNo.Configurations.Enums;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class CertificateLocationValueConverter : BaseEnumValueConverter<CertificateLocation>
    {
        protected override CertificateLocation GetDefaultEnumValue()
        {
            return CertificateLocation.None;
        }
    }
}
