/*
 * Enum converter for StoreName that uses the base's case-insensitive parse and defaults to Root.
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
