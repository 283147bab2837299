/*
 * Returns the text of one of two policy XML files embedded in this assembly. The choice depends on
 * whether the runtime reported .NET Core when the helper was built. If the resource is missing, it
 * logs a warning and returns an empty string instead of throwing.
 */
using DalteNo.Logs;
using DalteNo.Utilities;
using NLog;
using System.IO;
using System.Reflection;

namespace LanlaTra.Instrumentation.Policy
{
	public class PolicyResourceHelper : IPolicyResourceHelper
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger(MethodBase.GetCurrentMethod().DeclaringType?.Name);
		/// <summary>
		/// This is captured once in the constructor, so every later call picks the same resource.
		/// </summary>
		private readonly bool _isNetCore;

		public PolicyResourceHelper(IRuntimeUtil runtimeUtil)
		{
			_isNetCore = runtimeUtil.NetCore;
		}

		public string GetPolicyContent()
		{
			string policyContent;
			if (_isNetCore)
			{
				Logger.Trace(".NET Core was detected, retrieving the .NET Core policy.");
				policyContent = GetResourceData("LanlaTra.Instrumentation.Policy.Resources.PolicyNetCore.xml");
			}
			else
			{
				Logger.Trace(".NET Framework was detected, retrieving the .NET Framework policy.");
				policyContent = GetResourceData("LanlaTra.Instrumentation.Policy.Resources.Policy.xml");
			}

			return policyContent;
		}

		private static string GetResourceData(string resourceName)
		{
			// The resource is looked up only in the assembly that defines this class, using its
			// full manifest name. A wrong name gives a null stream.
			var assembly = typeof(PolicyResourceHelper).Assembly;

			using (Stream inputStream = assembly.GetManifestResourceStream(resourceName))
			{
				if (inputStream != null)
				{
					using (var reader = new StreamReader(inputStream))
					{
						return reader.ReadToEnd();
					}
				}

				Logger.Warn("Failed to read the embedded policy '" + resourceName + "' from '" + assembly.FullName + "'.");
			}

			return string.Empty;
		}
	}
}
