/*
 * Forwards machine name, environment variables, runtime and OS versions and special folder paths
 * to System.Environment behind an interface.
 */
using System;

namespace DalteNo.Wrappers {
	public class EnvironmentWrap : IEnvironment {
		public string MachineName {
			get { return Environment.MachineName; }
			set { throw new NotImplementedException(); }
		}
		public string GetEnvironmentVariable(string name) {
			return Environment.GetEnvironmentVariable(name);
		}

		public Version Version => Environment.Version;

		public OperatingSystem OsVersion => Environment.OSVersion;

		/// <summary>
		/// Gives only the numeric version part of OSVersion, without the platform or service pack.
		/// </summary>
		public Version OsVersionVersion => Environment.OSVersion.Version;

		public string GetFolderPath(Environment.SpecialFolder specialFolderType) {
			return Environment.GetFolderPath(specialFolderType);
		}

		public void SetEnvironmentVariable(string variable, string value) {
			Environment.SetEnvironmentVariable(variable, value);
		}
	}
}
