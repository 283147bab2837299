/*
 * Sets Root as the default StoreName value, exposed through the base class's GetDefaultValue and
 * Format.
 */
using System.Security.Cryptography.X509Certificates;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class StoreNameValueConverter : BaseEnumValueConverter<StoreName>
    {
        protected override StoreName GetDefaultEnumValue()
        {
            return StoreName.Root;
        }
    }
}
