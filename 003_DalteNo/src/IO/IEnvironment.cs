/*
 * Declares the environment queries and updates used: machine name, runtime and OS versions,
 * environment variables and special folder paths.
 */
using System;

namespace DalteNo.IO
{
    public interface IEnvironment
    {
        string MachineName { get; set; }
        string GetEnvironmentVariable(string name);
        Version Version { get; }
        OperatingSystem OSVersion { get; }
        void SetEnvironmentVariable(string variable, string value);
        string GetFolderPath(Environment.SpecialFolder specialFolderType);
    }
}
