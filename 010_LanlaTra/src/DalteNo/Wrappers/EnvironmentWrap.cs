/*
 * Passes calls straight through to System.Environment for environment variables, special folders,
 * the command line, the machine name, and runtime and OS versions, serving both the
 * IEnvironmentWrap and IEnvironment interfaces.
 */
using System;
using System.Collections;

namespace DalteNo.Wrappers
{
    public class EnvironmentWrap : IEnvironmentWrap, IEnvironment
    {
        public string ExpandEnvironmentVariables(string name)
        {
            return Environment.ExpandEnvironmentVariables(name);
        }

        /// <summary>
        /// Virtual, unlike the other members, so a subclass can supply variable values without
        /// touching the process environment.
        /// </summary>
        public virtual string GetEnvironmentVariable(string name)
        {
            return Environment.GetEnvironmentVariable(name);
        }

        public IDictionary GetEnvironmentVariables()
        {
            return Environment.GetEnvironmentVariables();
        }

        /// <summary>
        /// Returns an empty string when the special folder does not exist on this machine.
        /// </summary>
        public string GetFolderPath(Environment.SpecialFolder specialFolderType)
        {
            return Environment.GetFolderPath(specialFolderType);
        }

        public void SetEnvironmentVariable(string variable, string value)
        {
            // Passing null as the value removes the variable from the current process.
            Environment.SetEnvironmentVariable(variable, value);
        }

        public string CommandLine => Environment.CommandLine;

        public string MachineName => Environment.MachineName;

        public Version Version => Environment.Version;

        public OperatingSystem OsVersion => Environment.OSVersion;

        /// <summary>
        /// Shortcut to the Version held inside OsVersion.
        /// </summary>
        public Version OsVersionVersion => Environment.OSVersion.Version;

        public bool UserInteractive => Environment.UserInteractive;
    }
}
