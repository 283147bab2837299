using DalteNo.Utilities;
using DalteNo.Wrappers;
using Microsoft.Win32;
using System;

namespace SelmeVo.IO
{
	/// <summary>
	/// An implementation of <see cref="IRegistry"/>.
	/// </summary>
	internal class RegistryWrap : IRegistry
	{
		/// <summary>
		/// An overload of GetValue that does not use the native registry hive.
		/// </summary>
		/// <param name="keyName"></param>
		/// <param name="valueName"></param>
		/// <param name="defaultValue"></param>
		/// <returns></returns>
		public object GetValue(string keyName, string valueName, object defaultValue)
		{
			// Defaults to the standard API so callers that pass no flag keep the redirected view a
			// 32-bit process gets.
			return GetValue(keyName, valueName, defaultValue, false);
		}

		/// <summary>
		/// Returns the registry value under the key name value name pair.
		/// 
		/// <para>
		/// 
		/// Uses the native registry hive based on the architecture of the underlying OS. For
		/// example, 32 bit .Net semantics on 64 bit OS calls into Wow6432 virtual hive when possible,
		/// but registries that are not  marked 32 bit compatible, such as IIS APPCMD, are opened with
		/// the 64 bit hive;
		/// </para>
		/// </summary>
		/// <param name="keyName"></param>
		/// <param name="valueName"></param>
		/// <param name="defaultValue"></param>
		/// <returns></returns>
		public object GetValue(string keyName, string valueName, object defaultValue, bool useNativeRegistryHive)
		{
			// Registry.GetValue returns defaultValue when the key exists but the value does not, and
			// null when the key itself is missing.
			if (!useNativeRegistryHive)
			{
				return Microsoft.Win32.Registry.GetValue(keyName, valueName, defaultValue);
			}

			// Picking the view from the OS rather than the process lets a 32-bit process on a
			// 64-bit OS read the 64-bit hive instead of the Wow6432Node copy.
			RegistryView registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
			using (RegistryKey localmachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
			{
				if (localmachine != null)
				{
					using (RegistryKey configKey = localmachine.OpenSubKey(keyName))
					{
						if (configKey != null)
						{
							// A missing value yields defaultValue here, as on the non-native path.
							return configKey.GetValue(valueName, defaultValue);
						}
						Logging.LogEvent(LoggingLevel.Log, "RegistryWrap: Could not open registry at " + keyName + ":" + valueName);
					}
				}
				else
				{
					Logging.LogEvent(LoggingLevel.Log, "RegistryWrap: Could not open HKLM registry.");
				}
			}

			return defaultValue;
		}

		/// <summary>
		/// Returns the base key <see cref="RegistryKey"/> wrapped in <see cref="RegistryKeyWrap"/>
		/// that is open for reader with the <paramref name="keyName"/>.
		/// </summary>
		/// <param name="keyName"></param>
		/// <returns></returns>
		public IRegistryKey GetKey(string keyName)
		{
			// OpenSubKey returns null for a missing key, so the wrapper may hold null.
			return new RegistryKeyWrap(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyName));
		}
	}
}
