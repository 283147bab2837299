using Microsoft.Win32;
using System;

namespace DalteNo.Telemetry.Getters
{
    /// <summary>
    /// This class is used to determine the build version of the OS. This is only implemented for Windows.
    /// </summary>
    public class OsBuildVersionGetter
    {
        private readonly OsPlatformGetter _osPlatformGetter;

        /// <summary>
        /// Ctor.
        /// </summary>
        public OsBuildVersionGetter(OsPlatformGetter osPlatformGetter)
        {
            _osPlatformGetter = osPlatformGetter;
        }

        /// <summary>
        /// Gets the Version of the OS that this process is executing on.
        /// </summary>
        public string GetBuildVersion()
        {
            var os = _osPlatformGetter.GetOsPlatform();

            if (os == OsPlatformGetterResult.Windows)
            {
                // Only Windows has a registry to read, so every other platform, including Unknown,
                // gets an empty string.
                return TryGetBuildVersionFromRegistry();
            }

            return string.Empty;
        }

        private string TryGetBuildVersionFromRegistry()
        {
            try
            {
                // A missing value yields the "" default and a missing key yields null, which is
                // returned as is. A non-string value fails the cast and falls through to the empty
                // result.
                return (string)Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                    "ReleaseId",
                    "");
            }
            catch { }

            return string.Empty;
        }
    }
}
