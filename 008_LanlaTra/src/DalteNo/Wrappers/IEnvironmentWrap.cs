/*
 * Process environment abstraction covering the command line, machine name, runtime and OS
 * versions, interactivity, expanding, reading and writing environment variables, and special
 * folder lookup. OsVersionVersion gives the OS version as a plain Version.
 */
using System;
using System.Collections;

namespace DalteNo.Wrappers
{
    public interface IEnvironmentWrap
    {
        string CommandLine { get; }

        string MachineName { get; }

        Version Version { get; }

        OperatingSystem OsVersion { get; }

        Version OsVersionVersion { get; }

        bool UserInteractive { get; }

        string ExpandEnvironmentVariables(string name);

        string GetEnvironmentVariable(string name);

        IDictionary GetEnvironmentVariables();

        void SetEnvironmentVariable(string variable, string value);

        string GetFolderPath(Environment.SpecialFolder specialFolderType);

    }
}
