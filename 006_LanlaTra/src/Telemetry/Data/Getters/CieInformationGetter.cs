/*
 * Detects whether the instrumentation engine DLL is loaded into the current process by scanning
 * the process modules for its x86 or x64 file name. It extracts the engine version from that
 * module's full path. Each call rescans the modules.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace LanlaTra.Telemetry.Data.Getters
{
    public class CieInformationGetter
    {
        /// <summary>
        /// The version group captures the folder between the engine directory and Instrumentation64
        /// or Instrumentation32. For example, a path ending in "Microsoft CLR Instrumentation
        /// Engine\1.0.26\Instrumentation64\MicrosoftInstrumentationEngine_x64.dll" yields "1.0.26".
        /// </summary>
        public readonly Regex CieVersionRegex = new Regex(@"^.*Microsoft CLR Instrumentation Engine\\(?<version>\d+\.\d+\.\d+(\.\d+)?(-build\d+(-\d+)?)?(_Debug)?)\\Instrumentation(64|32)\\MicrosoftInstrumentationEngine_(x64|x86)\.dll$", RegexOptions.IgnoreCase);

        public bool IsCieLoaded()
        {
            return GetCieProcessModule() != null;
        }

        public string GetCieVersion()
        {
            var cieProcessModule = GetCieProcessModule();
            if (cieProcessModule?.FileVersionInfo.FileName == null)
            {
                return null;
            }

            // The group reports no success when the whole path does not match the pattern.
            var match = CieVersionRegex.Match(cieProcessModule.FileVersionInfo.FileName).Groups["version"];
            if (!match.Success)
            {
                return null;
            }

            return match.Value;
        }

        private static ProcessModule GetCieProcessModule()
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
            catch (System.Exception)
            {

            }

            // No matching module, or any exception while reading modules, gives null, which makes
            // IsCieLoaded return false.
            return null;
        }
    }
}
