using System;

namespace DalteNo.Wrappers
{
    public interface IEnvironment
    {
        string CommandLine { get; }
        string MachineName { get; }
        Version Version { get; }
        OperatingSystem OsVersion { get; }
        Version OsVersionVersion { get; }
        bool UserInteractive { get; }
        string ExpandEnvironmentVariables(string name);
        string GetEnvironmentVariable(string name);
        void SetEnvironmentVariable(string variable, string value);
        string GetFolderPath(Environment.SpecialFolder specialFolderType);
    }
}
