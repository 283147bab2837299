using System.Diagnostics;
using System.Linq;

namespace DalteNo.Utilities
{
    /// <summary>
    /// Provides the installed .NET Framework version by fetching the version number of
    /// clr.dll loaded into the CLR (if any)
    /// </summary>
    public class NetFrameworkInProcessVersionProvider : INetFrameworkVersionProvider
    {
        /// <summary>
        /// Holds the .NET Framework version loaded into the CLR if it's been previously determined
        /// </summary>
        private System.Version _currentVersion;

        /// <inheritdoc />
        public System.Version GetInstalledVersion()
        {
            // The version is cached after the first success, so the module list is scanned only
            // once per instance.
            if (_currentVersion != null)
                return _currentVersion;

            // Fetch the clr.dll module in-process to determine the loaded .NET Framework version
            ProcessModule clrModule = Process.GetCurrentProcess()
                .Modules.Cast<ProcessModule>()
                .FirstOrDefault(x => x.ModuleName.Equals(
                    "clr.dll",
                    System.StringComparison.OrdinalIgnoreCase
                ));
            FileVersionInfo fileInfo = clrModule?.FileVersionInfo ?? null;
            if (fileInfo != null)
            {
                // Only major, minor and build parts of the file version are kept; the revision is
                // dropped.
                _currentVersion = new System.Version(
                    fileInfo.FileMajorPart,
                    fileInfo.FileMinorPart,
                    fileInfo.FileBuildPart
                );
            }

            // Mono loads no clr.dll; its runtime version stands in for the framework's.
            if (_currentVersion == null && System.Type.GetType("Mono.Runtime") != null) _currentVersion = System.Environment.Version;

            if (_currentVersion == null)
            {
                // Failure throws rather than returning null, and nothing is cached, so every later
                // call scans again and throws again.
                throw new System.Exception("Unable to determine .NET Framework version (in-process).");
            }

            return _currentVersion;
        }
    }
}
