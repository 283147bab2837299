using System.Runtime.InteropServices;

namespace DalteNo.Telemetry.Getters
{
    /// <summary>
    /// This class is used to determine what the operating system is.
    /// </summary>
    public class OsPlatformGetter
    {
        /// <summary>
        /// Gets the OS platform that this process is executing on.
        /// </summary>
        /// <returns>One of: <see cref="OsPlatformGetterResult"/></returns>
        public OsPlatformGetterResult GetOsPlatform()
        {
            // Checks run in this order and the first match wins.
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

            // Any other platform maps to Unknown, which is 0 and also the enum's default value.
            return OsPlatformGetterResult.Unknown;
        }
    }
}
