using System;
using System.Globalization;
using System.Runtime.InteropServices;
using DalteNo.Telemetry.Getters;

namespace DalteNo.Telemetry.Data.Getters
{
    /// <summary>
    /// A getter for getting the <see href="https://learn.microsoft.com/en-us/windows/win32/api/sysinfoapi/nf-sysinfoapi-getproductinfo#product-types">Windows Product Type Code</see>
    /// on Windows machines. This type determines what method of licensing is enabled (Retail, Server, Home, Enterprise, etc)
    /// </summary>
    public class ProductTypeGetter
    {
        private readonly OsPlatformGetter _osPlatformGetter;

        [DllImport("kernel32.dll", ExactSpelling = true)]
        private static extern bool GetProductInfo(
            uint dwOSMajorVersion,
            uint dwOSMinorVersion,
            uint dwSpMajorVersion,
            uint dwSpMinorVersion,
            out uint pdwReturnedProductType);

        /// <summary>
        /// Constructs a <see cref="ProductTypeGetter"/>
        /// </summary>
        /// <param name="osPlatformGetter">The OsPlatformGetter to determine the OS being used</param>
        public ProductTypeGetter(OsPlatformGetter osPlatformGetter)
        {
            _osPlatformGetter = osPlatformGetter;
        }

        /// <summary>
        /// Gets the product type, or null if failure or not Windows OS
        /// </summary>
        /// <returns>Product type for given OS</returns>
        public string? GetProductType()
        {
            if (_osPlatformGetter.GetOsPlatform() != OsPlatformGetterResult.Windows)
            {
                return null;
            }

            try
            {
                // The service pack arguments are 0. On success the numeric product type is
                // formatted in invariant decimal, so it does not depend on the current culture.
                if (GetProductInfo((uint)System.Environment.OSVersion.Version.Major, (uint)System.Environment.OSVersion.Version.Minor, 0, 0, out uint product))
                {
                    return product.ToString("D", CultureInfo.InvariantCulture);
                }
            }
            catch (Exception )
            {
            }
            return null;
        }

    }
}
