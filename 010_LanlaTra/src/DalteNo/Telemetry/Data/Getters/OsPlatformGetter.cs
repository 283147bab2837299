using System.Runtime.InteropServices;
using DalteNo.Telemetry.Getters;

namespace DalteNo.Telemetry.Data.Getters
{
    /// <summary>
    /// A getter for determining the OS platform from the runtime information
    /// </summary>
    public class OsPlatformGetter
    {
        /// <summary>
        /// Returns an <see cref="OsPlatformGetterResult"/> to use
        /// </summary>
        public OsPlatformGetterResult GetOsPlatform()
        {
            // The checks run in order, Windows first, and the first match wins. Any other platform
            // maps to Unknown.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return OsPlatformGetterResult.Windows;
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return OsPlatformGetterResult.Linux;
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return OsPlatformGetterResult.OSX;
            }

            //We don't bother supporting FreeBSD

            return OsPlatformGetterResult.Unknown;
        }
    }
}
