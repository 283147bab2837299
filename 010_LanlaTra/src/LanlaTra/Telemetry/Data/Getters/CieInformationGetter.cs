/*
 * Detects whether the CLR Instrumentation Engine DLL is loaded in the current process by scanning
 * its modules for the x86 or x64 file name. It extracts the engine's version from the loaded
 * module's full path. Each call scans the modules again, and nothing is cached.
 */
namespace LanlaTra.Telemetry.Data.Getters
{
    using System;
    using System.Diagnostics;
    using System.Text.RegularExpressions;

    public class CieInformationGetter
    {
        /// <summary>
        /// The version group takes three or four numeric parts with an optional build suffix and
        /// "_Debug", and only when the file sits under an Instrumentation32 or Instrumentation64
        /// folder.
        /// </summary>
        public readonly Regex CieVersionRegex =
            new(
                // CIE Install dirs:
                // C:\Program Files\Microsoft CLR Instrumentation Engine\4.7.2612.3-build120-20228082147_Debug\Instrumentation32\MicrosoftInstrumentationEngine_x86.dll
                @"^.*Microsoft CLR Instrumentation Engine\\(?<version>\d+\.\d+\.\d+(\.\d+)?(-build\d+(-\d+)?)?(_Debug)?)\\Instrumentation(64|32)\\MicrosoftInstrumentationEngine_(x64|x86)\.dll$",
                RegexOptions.IgnoreCase);

        public bool IsCieLoaded() => GetCieProcessModule() != null;

        public string GetCieVersion()
        {
            var cieModule = GetCieProcessModule();
            // A module that is not found or has no file name gives null instead of throwing.
            if (cieModule?.FileVersionInfo.FileName == null)
            {
                return null;
            }

            var versionMatch = CieVersionRegex.Match(cieModule.FileVersionInfo.FileName).Groups["version"];
            // A path outside the expected install layout fails the match, so the engine can count
            // as loaded while its version stays null.
            if (!versionMatch.Success)
            {
                return null;
            }

            return versionMatch.Value;
        }

        private ProcessModule GetCieProcessModule()
        {
            try
            {
                // Disposing the process object releases its handle once the scan is done.
                using var p = Process.GetCurrentProcess();
                foreach (ProcessModule module in p.Modules)
                {
                    if (module.ModuleName == "MicrosoftInstrumentationEngine_x86.dll" || module.ModuleName == "MicrosoftInstrumentationEngine_x64.dll")
                    {
                        return module;
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }
    }
}
