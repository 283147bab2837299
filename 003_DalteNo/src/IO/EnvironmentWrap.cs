/*
 * Reads the machine name and the runtime and OS versions from System.Environment through
 * IEnvironment. It also passes environment-variable reads and writes and special-folder lookups to
 * System.Environment. No state is held, so each call reflects the current process environment.
 */
using System;

namespace DalteNo.IO
{
    public class EnvironmentWrap : IEnvironment
    {
        public string MachineName { get => Environment.MachineName; set => throw new NotImplementedException(); }
        public Version Version => Environment.Version;
        public OperatingSystem OSVersion => Environment.OSVersion;

        public string GetEnvironmentVariable(string name) => Environment.GetEnvironmentVariable(name);
        public string GetFolderPath(Environment.SpecialFolder specialFolderType) => Environment.GetFolderPath(specialFolderType);
        public void SetEnvironmentVariable(string variable, string value) => Environment.SetEnvironmentVariable(variable, value);
    }
}
