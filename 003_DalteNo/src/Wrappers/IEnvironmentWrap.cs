/*
 * Exposes process and machine environment data: command line, machine name, runtime and OS
 * versions, and interactivity. It also reads, expands and sets environment variables and resolves
 * special folders.
 */
using System;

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

		void SetEnvironmentVariable(string variable, string value);

		string GetFolderPath(Environment.SpecialFolder specialFolderType);
	}
}
