using System;
using System.Reflection;
using DalteNo.Logs;

namespace DalteNo.Utilities
{
    public static class VersionUtil
    {
        private static Version s_currentVersion;

        public static Version CurrentVersion
        {
            get
            {
                if (s_currentVersion == null)
                {
                    try
                    {
                        // Despite the variable name, this is the defining assembly of VersionUtil,
                        // not the process entry assembly.
                        var entryAssembly = typeof(VersionUtil).Assembly;
                        s_currentVersion = entryAssembly?.GetName()?.Version;
                        if (s_currentVersion == null)
                        {
                            s_currentVersion = new Version(1, 0, 0, 0);
                        }
                    }
                    catch (NullReferenceException e)
                    {
                        s_currentVersion = new Version(1, 0, 0, 0);
                        Logging.LogError("NullReferenceException getting current version from entry assembly:{0}", e);
                    }
                }

                return s_currentVersion;
            }
        }
    }
}
