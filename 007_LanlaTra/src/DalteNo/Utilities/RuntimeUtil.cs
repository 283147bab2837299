using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using DalteNo.Wrappers;

namespace DalteNo.Utilities
{
    /// <summary>
    /// This class is meant for providing information on the environment the agent is currently running in
    /// Some properties are new to the .NET agent but I have included a general overview for other agents as well
    /// on how that information might be stored and provided. The plugin team etc will need to modify these accordingly.
    /// </summary>
    /// <seealso cref="DalteNo.Utilities.IRuntimeUtil" />
    public class RuntimeUtil : IRuntimeUtil
    {
        /// <summary>
        /// All values are computed once in the constructor and never change afterwards, so the
        /// getters reflect the process as it was at construction.
        /// </summary>
        public bool AzureEnvironment { get; }
        public bool IisOnly { get; }
        public bool InsideAgentService { get; }
        public bool NetCore { get; }
        public string NetCoreVersion { get; }
        public bool NetFramework { get; }
        public bool OsLinux { get; }
        public bool OsMacOsx { get; }
        public bool OsWindows { get; }
        public Architecture OsArchitecture { get; }
        public Architecture ProcessArchitecture { get; }
        public string OsArchitectureString { get; }
        public string ProcessArchitectureString { get; }
        public string CommonAssemblyDirectory { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RuntimeUtil"/> class and sets appropriate runtime values.
        /// </summary>
        public RuntimeUtil(IProcessWrap process, IEnvironmentWrap environmentWrap)
        {
            // These flags come from environment variables read through the wrapper, so tests can
            // set them without touching the real process environment.
            AzureEnvironment = DiscoverIsAzureEnvironment(environmentWrap);
            IisOnly = DiscoverIsIisOnly(environmentWrap);
            OsArchitecture = RuntimeInformation.OSArchitecture;
            ProcessArchitecture = RuntimeInformation.ProcessArchitecture;
            NetFramework = DiscoverIsNetFramework();
            // NetFramework and NetCore are decided independently from the core library file name;
            // if that name is neither, both stay false.
            NetCore = DiscoverIsNetCore();
            InsideAgentService = DiscoverIsInsideAgentService(process);

            OsWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            OsLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
            OsMacOsx = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

            // Depends on NetCore being set first; when it is false no version lookup is attempted
            // and the value is null.
            NetCoreVersion = DiscoverNetCoreVersion(NetCore);
            // Lower-cased enum names, e.g. Architecture.X64 becomes "x64".
            OsArchitectureString = OsArchitecture.ToString().ToLowerInvariant();
            ProcessArchitectureString = ProcessArchitecture.ToString().ToLowerInvariant();

            // Must run after NetFramework is set, because the flag selects the CodeBase path or
            // the Location path.
            CommonAssemblyDirectory = DiscoverCommonAssemblyDirectory(NetFramework);
        }

        /// <summary>
        /// The runtime checks without an instance, for code that has none at hand.
        /// </summary>
        public static bool IsNetCore() => DiscoverIsNetCore();

        public static bool IsNetFramework() => DiscoverIsNetFramework();

        public static bool IsOsLinux() => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

        public static bool IsAzureEnvironment() => DiscoverIsAzureEnvironment(new EnvironmentWrap());

        public static string GetNetCoreVersion() => DiscoverNetCoreVersion(DiscoverIsNetCore());

        /// <summary>
        /// Checks Environment variables to see if Telrario is operating in an Azure environment
        /// </summary>
        /// <param name="environment">IEnvironmentWrap instance to use to retrieve environment variables</param>
        /// <returns>true if it's Azure, false otherwise</returns>
        [ExcludeFromCodeCoverage]
        public static bool DiscoverIsAzureEnvironment(IEnvironmentWrap environment) => !string.IsNullOrEmpty(environment.GetEnvironmentVariable("WEBSITE_SITE_NAME")) || environment.GetEnvironmentVariable("AzureDev") == "1";

        /// <summary>
        /// Checks whether the agent is configured to run in IIS only
        /// </summary>
        /// <param name="environment">IEnvironmentWrap instance to use for getting Environment.GetEnvironmentVariable</param>
        /// <returns>true if running IIS only, false otherwise</returns>
        [ExcludeFromCodeCoverage] // This trivial function is tested in pipeline tests
        public static bool DiscoverIsIisOnly(IEnvironmentWrap environment) => bool.TryParse(environment.GetEnvironmentVariable("TELRARIO_IIS_ONLY"), out var isIisOnly) && isIisOnly;

        /// <summary>
        /// Discovers if this is the Telrario Agent Service instance
        /// </summary>
        /// <param name="process">IProcessWrap instance</param>
        /// <returns>true if inside agent service, false otherwise</returns>
        [ExcludeFromCodeCoverage] // We can't unit test for DotNetAgentService running
        public static bool DiscoverIsInsideAgentService(IProcessWrap process)
        {
            // Failure to read the current process is treated as being inside the agent service, so
            // callers lean toward the service behaviour when unsure.
            try
            {
                using var processInstance = process.GetCurrentProcess();
                // Both the bare process name and the name with ".exe" are accepted, ignoring case.
                return string.Equals("DotnetAgentService.exe", processInstance.ProcessName, StringComparison.OrdinalIgnoreCase) ||
                       string.Equals("DotnetAgentService", processInstance.ProcessName, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return true; // play it safe
            }
        }

        /// <summary>
        /// True only when the last path segment of the core library is System.Private.CoreLib.dll;
        /// an empty Location gives an empty split and yields false.
        /// </summary>
        private static bool DiscoverIsNetCore() =>
            typeof(object).Assembly.Location.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries) is
            {
                Length: > 0
            } split &&
            string.Compare(split[split.Length - 1], "System.Private.CoreLib.dll", StringComparison.OrdinalIgnoreCase) == 0;

        private static string DiscoverNetCoreVersion(bool isNetCore)
        {
            if (!isNetCore)
            {
                return null;
            }

            var split = typeof(object).Assembly.Location.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // The exact, case-sensitive directory name is looked up in a shared-runtime path such
            // as ".../Microsoft.NETCore.App/6.0.5/System.Private.CoreLib.dll", where the segment
            // after it is the version "6.0.5".
            var netCoreAppIdx = Array.IndexOf(split, "Microsoft.NETCore.App");
            // Requires the folder not to be the first segment, and at least a version segment plus
            // a file segment after it, before reading the next entry.
            if (netCoreAppIdx > 0 && netCoreAppIdx < split.Length - 2)
            {
                return split[netCoreAppIdx + 1];
            }

            // Fallback when the path has no such layout: the entry assembly's target framework,
            // which can be absent when there is no managed entry assembly.
            var versionAttributeText = Assembly.GetEntryAssembly()?.GetCustomAttribute<TargetFrameworkAttribute>()?.FrameworkName;
            if (versionAttributeText != null && !string.IsNullOrEmpty(versionAttributeText))
            {
                // Takes everything after "Version=v", e.g. ".NETCoreApp,Version=v3.1" gives "3.1".
                var versionMatch = Regex.Match(versionAttributeText, "Version=v(.+)$");
                if (versionMatch.Success)
                {
                    return versionMatch.Groups[1].Value;
                }
            }

            return null;
        }

        private static bool DiscoverIsNetFramework()
        {
            var split = typeof(object).Assembly.Location.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            return split.Length > 0 && string.Compare(split[split.Length - 1], "mscorlib.dll", StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Discovers the common assembly directory.
        /// Telrario assemblies are installed to that directory. We need to set the assembly resolver event to that directory.
        /// </summary>
        /// <param name="netFramework">The net framework flag (could be true or false but not null)</param>
        /// <returns>The directory</returns>
        private static string DiscoverCommonAssemblyDirectory(bool netFramework)
        {
            var myAssembly = Assembly.GetExecutingAssembly();
            if (netFramework)
            {
                // CodeBase paths containing an escaped space skip the URI route and use Location
                // instead.
                if (!myAssembly.CodeBase.Contains("%20"))
                {
                    try
                    {
                        var uriCb = new UriBuilder(myAssembly.CodeBase);
                        // The URI path is unescaped so a file URI yields a local directory path.
                        return Path.GetDirectoryName(Uri.UnescapeDataString(uriCb.Path));
                    }
                    catch
                    {
                        // do nothing - continue on down to fallback GetDirectoryName call
                    }
                }
            }

            // Also used for non-Framework runtimes and whenever the CodeBase parsing throws.
            return Path.GetDirectoryName(myAssembly.Location);
        }
    }
}
