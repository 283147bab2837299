using DalteNo.Logs;
using DalteNo.Utilities;
using NLog;
using System.Reflection;
using System.IO;

namespace Telrario.TeamServer.Utilities
{
	/// <summary>
	/// <see cref="IResourceHelper"/> impl for accessing embedded resources.
	/// </summary>
	public class ResourceHelper : IResourceHelper
	{
		/// <summary>
		/// Private field used for logging.
		/// </summary>
		private static readonly ILogger Logger = NLogManager.CreateLogger("ResourceHelper");

		private readonly bool _isNetCore;

		public ResourceHelper(IRuntimeUtil runtimeUtil)
		{
			// Read once at construction; the policy choice stays fixed for the life of this
			// instance.
			_isNetCore = runtimeUtil.NetCore;
		}

		/// <inheritdoc />
		public string GetPolicyContent()
		{
			// Resource names must match the embedded resource names exactly, including namespace,
			// or an empty string comes back.
			if (_isNetCore)
			{
				Logging.LogVerbose(".NET Core was detected, retrieving the .NET Core policy.");
				return GetResourceData("Telrario.TeamServer.policyNetCore.xml");
			}

			Logging.LogVerbose(".NET Framework was detected, retrieving the .NET Framework policy.");
			return GetResourceData("Telrario.TeamServer.policy.xml");
		}

		/// <summary>
		/// Reads the given embedded resource into a string and returns the results.
		/// </summary>
		/// <param name="resourceName">The resource name to retrieve i.e.: 'Telrario.TeamServer.policyNetCore.xml'.</param>
		/// <returns>Contents of the given resource name or an empty string if not found.</returns>
		private static string GetResourceData(string resourceName)
		{
			var assembly = typeof(ResourceHelper).Assembly;
			// A null stream means the resource is absent. Callers get an empty string, not an
			// exception, so they must handle empty content.
			using (var resourceStream = assembly.GetManifestResourceStream(resourceName))
			{
				if (resourceStream != null)
				{
					using (var reader = new StreamReader(resourceStream))
					{
						return reader.ReadToEnd();
					}
				}
				Logger.Warn($@"Failed to read the embedded policy '{resourceName}' from '{assembly.FullName}'.");
			}

			return string.Empty;
		}
	}
}
