using System;
using System.Linq;
using System.Reflection;
using DalteNo.Utilities;
using DalteNo.Logs;

namespace DalteNo.Utilities
{
    public static class DirectoryUtil
    {


        private const string INSTALL_DIRECTORY_KEY = "InstallDirectory";
        private const string REG_KEY_INSTALL_PATH = @"HKEY_LOCAL_MACHINE\Software\Telrario Security, Inc.\Telrario.NET";
        private static string _installDirectory;

        /// <summary>
        /// Attempts to determine the install directory of Telrario in the following manner:
        /// * Attempts to check the registry for the location.  (If installer installed).
        /// * Attempts to use the current exected assembly location. (commandline / debug build)
        /// </summary>
        public static string GetInstallDirectory()
        {


            // The first result is kept for the life of the process, including a fallback result,
            // so the registry is read only once.
            if (_installDirectory == null)
            {
                _installDirectory = DetermineInstallDirectory();
            }
            return _installDirectory;
        }

        private static string DetermineInstallDirectory()
        {
            //First Try Registry
            string value = (string)Microsoft.Win32.Registry.GetValue(REG_KEY_INSTALL_PATH,
                                                                      INSTALL_DIRECTORY_KEY,
                                                                      null);

            // A registry entry that points at a folder which no longer exists is ignored and the
            // fallback is used instead.
            if (!String.IsNullOrEmpty(value) && System.IO.Directory.Exists(value))
            {
                Logging.LogDebug("Install Directory determined via registry as:'{0}'", value);
                return value;
            }

            //Fallback  - Don't throw an exception but attempt to continue.
            Logging.LogInfo("Failed to determine install directory from registry. Falling back to current executing directory.");
            // CodeBase is a file URI. UriBuilder.Path keeps escapes such as %20, so the path is
            // unescaped before its folder is taken.
            UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            value = System.IO.Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            Logging.LogDebug("Install directory determined via current executing assembly as:'{0}'", value);
            return value;
        }
    }
}
