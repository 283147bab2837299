/*
 * Finds the .NET Framework runtime version by locating clr.dll among the current process's modules
 * and reading its file version, caching the result after the first success.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace DalteNo.Utilities
{
    public class NetFrameworkInProcessVersionProvider : INetFrameworkVersionProvider
    {
        private Version _currentVersion;

        public Version GetInstalledVersion()
        {
            if (_currentVersion != null)
            {
                return _currentVersion;
            }

            var myModules = Process.GetCurrentProcess().Modules.Cast<ProcessModule>();

            var clr = myModules.FirstOrDefault(x => x.ModuleName.Equals("clr.dll", StringComparison.OrdinalIgnoreCase));
            var fileVersionInfo = clr?.FileVersionInfo;
            
            if (fileVersionInfo != null)
            {
                // Only major, minor and build are kept; the file's revision part is dropped.
                _currentVersion = new Version(fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart,
                    fileVersionInfo.FileBuildPart);
            }

            if (_currentVersion == null)
            {
                // Nothing is cached on failure, so every later call rescans the modules and throws
                // again.
                throw new Exception("Unable to determine .NET Framework version (in-process).");
            }

            return _currentVersion;
        }
    }
}
