/*
 * Sets LocalMachine as the default StoreLocation value, exposed through the base class's
 * GetDefaultValue and Format.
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
