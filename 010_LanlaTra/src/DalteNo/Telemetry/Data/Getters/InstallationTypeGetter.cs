/*
 * Reads the Windows InstallationType value from the registry, returning null on other platforms or
 * when the read throws.
 */
using Microsoft.Win32;
using System;
using System.Runtime.Versioning;
using DalteNo.Telemetry.Getters;

namespace DalteNo.Telemetry.Data.Getters
{
    public class InstallationTypeGetter
    {
        private readonly OsPlatformGetter _osPlatformGetter;

        public InstallationTypeGetter(OsPlatformGetter osPlatformGetter)
        {
            _osPlatformGetter = osPlatformGetter;
        }

        public string GetInstallationType()
        {
            if (_osPlatformGetter.GetOsPlatform() != OsPlatformGetterResult.Windows)
            {
                return null;
            }

            try
            {
                // GetValue returns null when the key is absent and the "" default when only the
                // value is missing; a non-string value fails the cast and the catch turns that
                // into null.
                return (string)Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                    "InstallationType",
                    "");
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
