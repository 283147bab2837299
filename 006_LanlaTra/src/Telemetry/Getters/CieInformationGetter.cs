/*
 * Finds the instrumentation engine's native DLL among the current process's loaded modules and
 * reads its version from the folder name in that DLL's path.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace LanlaTra.Telemetry.Getters
{
    public class CieInformationGetter
    {
        /// <summary>
        /// The version group takes the directory between the engine folder and Instrumentation64 or
        /// Instrumentation32, ignoring case; for ...\Microsoft CLR Instrumentation
        /// Engine\1.2.3-build4\Instrumentation64\MicrosoftInstrumentationEngine_x64.dll it captures
        /// 1.2.3-build4.
        /// </summary>
        public readonly Regex CieVersionRegex = new Regex(
            @"^.*Microsoft CLR Instrumentation Engine\\(?<version>\d+\.\d+\.\d+(\.\d+)?(-build\d+(-\d+)?)?(_Debug)?)\\Instrumentation(64|32)\\MicrosoftInstrumentationEngine_(x64|x86)\.dll$",
            RegexOptions.IgnoreCase
        );

        public bool IsCieLoaded()
        {
            return GetCieProcessModule() != null;
        }

        public string GetCieVersion()
        {
            ProcessModule cieModule = GetCieProcessModule();
            // Returns null when the module is absent, has no file name, or has a path that does
            // not fit the pattern.
            if (cieModule?.FileVersionInfo.FileName == null)
            {
                return null;
            }

            Group versionGroup = CieVersionRegex.Match(cieModule.FileVersionInfo.FileName).Groups["version"];
            if (!versionGroup.Success)
            {
                return null;
            }
            return versionGroup.Value;
        }

        private ProcessModule GetCieProcessModule()
        {
            try
            {
                using (var currentProcess = Process.GetCurrentProcess())
                {
                    foreach (ProcessModule module in currentProcess.Modules)
                    {
                        if (module.ModuleName == "MicrosoftInstrumentationEngine_x86.dll" ||
                            module.ModuleName == "MicrosoftInstrumentationEngine_x64.dll")
                        {
                            return module;
                        }
                    }
                }
            }
            catch (Exception) { }
            // Any error while enumerating modules is treated as not loaded.
            return null;
        }
    }
}
