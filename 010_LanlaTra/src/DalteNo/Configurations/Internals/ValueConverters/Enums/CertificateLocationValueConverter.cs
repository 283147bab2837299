/*
 * Sets None as the default CertificateLocation value, exposed through the base class's
 * GetDefaultValue and Format.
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
