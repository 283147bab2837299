/*
 * Decides whether the process runs in a container by switching on the OS platform: Windows checks
 * a registry value, Linux probes environment variables and marker files, and other platforms
 * report False. The public method wraps the platform logic so that any unexpected exception
 * becomes Error, while a registry permission failure becomes Unknown.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security;
using Microsoft.Win32;
using DalteNo.Telemetry.Getters;

namespace DalteNo.Telemetry.Data.Getters
{
    public class IsDockerContainerGetter
    {
        private readonly OsPlatformGetter _osPlatformGetter;

        public IsDockerContainerGetter(OsPlatformGetter osPlatformGetter)
        {
            _osPlatformGetter = osPlatformGetter;
        }

        public IsDockerContainerResult IsDockerContainer()
        {
            try
            {
                return IsDockerContainerCore();
            }
            catch
            {
                return IsDockerContainerResult.Error;
            }
        }

        /// <summary>
        /// Because this is a separate, non-inlined call, anything thrown while the method is
        /// compiled or run surfaces inside the caller's try block.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IsDockerContainerResult IsDockerContainerCore()
        {
            switch (_osPlatformGetter.GetOsPlatform())
            {
                case OsPlatformGetterResult.Windows:
                    try
                    {
                        using var regKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Control");

                        // OpenSubKey gives null for a missing key, which the null-conditional
                        // treats like a missing value; a ContainerType value of any kind counts as
                        // a container.
                        if (regKey?.GetValue("ContainerType") != null)
                        {
                            return IsDockerContainerResult.True;
                        }

                        return IsDockerContainerResult.False;
                    }
                    catch (SecurityException)
                    {
                        // Only permission errors map to Unknown; other exceptions propagate to the
                        // outer catch and become Error.
                        return IsDockerContainerResult.Unknown;
                    }

                case OsPlatformGetterResult.Linux:
                    if (IsInContainerLinux())
                    {
                        return IsDockerContainerResult.True;
                    }

                    return IsDockerContainerResult.False;

                // Platforms other than Windows and Linux are always reported as not a container.
                default:
                    return IsDockerContainerResult.False;
            }
        }

        /// <summary>
        /// Each check returns as soon as it matches, cheapest first, so later files are read only
        /// when the earlier signals are absent.
        /// </summary>
        private static bool IsInContainerLinux()
        {
            // Check to see if running in .NET container.
            var envVar = Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER");
            if (string.Equals(envVar, "true", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (File.Exists("/.dockerenv") || File.Exists("/.dockerinit"))
            {
                return true;
            }

            // If /proc/1/cgroup cannot be read, the exception reaches IsDockerContainer and the
            // result is Error.
            var control = File.ReadAllText("/proc/1/cgroup");
            if (control.Contains("/docker/"))
            {
                return true;
            }

            if (control.Contains("/kubepods/"))
            {
                return true;
            }

            if (File.Exists("/run/.containerenv"))
            {
                return true;
            }

            if (control.Contains("/libpod-"))
            {
                return true;
            }

            // The same holds for reading /proc/1/environ, whose variables are matched as raw
            // substrings.
            var environ = File.ReadAllText("/proc/1/environ");
            if (environ.Contains("container=podman"))
            {
                return true;
            }


            if (environ.Contains("container=oci"))
            {
                return true;
            }

            return false;
        }
    }
}
