using System;
using System.IO;
using DalteNo.Telemetry.Getters;

namespace DalteNo.Telemetry.Data.Getters
{
    /// <summary>
    /// A getter for determining the OS information. ex: "Windows" "10.0.19045" on Windows, "centos" "7" on Linux
    /// </summary>
    public class OsInformationGetter
    {
        private const string EtcOsRelease = "/etc/os-release";
        private readonly OsPlatformGetter _osPlatformGetter;

        /// <summary>
        /// Constructs a <see cref="OsInformationGetter"/>
        /// </summary>
        /// <param name="osPlatformGetter">The OsPlatformGetter to determine the OS being used</param>
        public OsInformationGetter(OsPlatformGetter osPlatformGetter)
        {
            _osPlatformGetter = osPlatformGetter;
        }

        /// <summary>
        /// Gets the OS version, if the platform can be determined and can be read. Only supports <see cref="OsPlatformGetterResult.Windows" /> and <see cref="OsPlatformGetterResult.Linux" />
        /// </summary>
        public OsInformationGetterResult? GetOsVersion()
        {
            LinuxDistroGetterResult? linuxDistroResult = null;

            var osPlatformResult = _osPlatformGetter.GetOsPlatform();
            switch (osPlatformResult)
            {
                case OsPlatformGetterResult.Windows:
                    return new OsInformationGetterResult
                    {
                        Name = "Windows",
                        Version = System.Environment.OSVersion.Version.ToString(3)
                    };
                case OsPlatformGetterResult.Linux:
                    linuxDistroResult = GetDistro();

                    break;
            }

            // Reached only for Linux; OSX and Unknown return null. A Linux result is still
            // produced when the file is missing, because normalization passes the null result
            // through.
            if (linuxDistroResult != null)
            {
                var osInfoResult = new OsInformationGetterResult()
                {
                    Name = linuxDistroResult.Id ?? "Unknown Linux",
                    Version = linuxDistroResult.VersionId ?? "Unknown Linux"
                };

                return osInfoResult;
            }

            return null;
        }

        /// <summary>
        /// Gets the distro from the local file system, if it exists. Otherwise returns null
        /// </summary>
        private LinuxDistroGetterResult? GetDistro()
        {
            LinuxDistroGetterResult? result = null;

            // The platform is checked again here, so a call from any path other than Linux returns
            // null.
            if (_osPlatformGetter.GetOsPlatform() != OsPlatformGetterResult.Linux)
            {
                return null;
            }

            // If the file is absent, result stays null and the caller returns null. A read failure
            // is not caught and reaches the caller.
            if (File.Exists(EtcOsRelease))
            {
                var vals = File.ReadAllLines(EtcOsRelease);
                result = new LinuxDistroGetterResult();

                for (int i = 0; i < vals.Length; i++)
                {
                    var ln = vals[i];
                    
                    // Matching is ordinal and anchored at the line start, so a key such as
                    // VERSION_ID= never matches the ID= branch. When a key repeats, the last
                    // occurrence wins.
                    if (ln.StartsWith("ID=", StringComparison.Ordinal))
                    {
                        // Surrounding single or double quotes are stripped, e.g. ID="rhel" becomes
                        // rhel.
                        result.Id = ln.Substring("ID=".Length).Trim('"', '\'');
                    }
                    else if (ln.StartsWith("VERSION_ID=", StringComparison.Ordinal))
                    {
                        result.VersionId = ln.Substring("VERSION_ID=".Length).Trim('"', '\'');
                    }
                }
            }

            result = NormalizeDistroInfo(result);

            return result;
        }

        /// <summary>
        /// Some distros have versions that include a "minor" version, as they want people to pin to that,
        /// but our users consider the major version only, so for rhel we remove after that point (alpine is
        /// reported as major.minor, as it is both alpine 3.16 and 3.16.x depending on what part releases)
        /// </summary>
        private static LinuxDistroGetterResult? NormalizeDistroInfo(LinuxDistroGetterResult? result)
        {
            if (result?.VersionId is null) {
                return result;
            }

            // Worked example: for rhel, "8.6" becomes "8". For alpine, "3.16.2" becomes "3.16",
            // while "3.16" stays unchanged because it has no second dot. Other ids are left as
            // read.
            var indexOf = result.VersionId.IndexOf('.');

            // for alpine find the second '.' for the major.minor format
            if (indexOf != -1 && result.Id == "alpine")
            {
                indexOf = result.VersionId.IndexOf('.', indexOf + 1);
            }

            // rhel keeps only the major version, alpine keeps major.minor
            if (indexOf != -1 && (result.Id == "rhel" || result.Id == "alpine"))
            {
                result.VersionId = result.VersionId.Substring(0, indexOf);
            }

            return result;
        }

        private class LinuxDistroGetterResult
        {
            public string? Id { get; set; }
            public string? VersionId { get; set; }
        }
    }
}
