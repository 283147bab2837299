using DalteNo.Telemetry.Getters;
namespace DalteNo.Telemetry.Data.Getters
{
    /// <summary>
    /// A getter for getting the OS release id information from the Windows registry
    /// </summary>
    public class OsBuildVersionGetter
    {
        private readonly OsPlatformGetter _osPlatformGetter;

        /// <summary>
        /// Constructs a <see cref="OsBuildVersionGetter"/>
        /// </summary>
        /// <param name="osPlatformGetter">The OsPlatformGetter to determine the OS being used</param>
        public OsBuildVersionGetter(OsPlatformGetter osPlatformGetter)
        {
            _osPlatformGetter = osPlatformGetter;
        }

        /// <summary>
        /// Gets the build version, if the platform can be determined.
        /// Currently only <see cref="OsPlatformGetterResult.Windows"/> is supported.
        /// On Windows platforms, returns the result of <see cref="TryGetBuildVersionFromRegistry"/>.
        /// </summary>
        public string? GetBuildVersion()
        {
            string? result = null;
            var osPlatformResult = _osPlatformGetter.GetOsPlatform();
            // Every platform other than Windows falls through and returns null.
            switch (osPlatformResult)
            {
                case OsPlatformGetterResult.Windows: //  Windows only for now
                    result = TryGetBuildVersionFromRegistry();
                    break;
            }

            return result;
        }

        /// <summary>
        /// Gets the build version from the Windows registry.
        /// </summary>
        private string? TryGetBuildVersionFromRegistry()
        {
            try
            {
                string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
                // The default is an empty string, so a missing ReleaseId value yields "" rather
                // than null; only an exception while reading the registry yields null.
                return (string?) Microsoft.Win32.Registry.GetValue(key, "ReleaseId", "");
            }
            catch
            {
            }

            return null;
        }
    }
}
