/*
 * Enum converter for StoreLocation that uses the base's case-insensitive parse and defaults to
 * LocalMachine.
 */
using System.Security.Cryptography.X509Certificates;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class StoreLocationValueConverter : BaseEnumValueConverter<StoreLocation>
    {
        protected override StoreLocation GetDefaultEnumValue()
        {
            return StoreLocation.LocalMachine;
        }
    }
}
