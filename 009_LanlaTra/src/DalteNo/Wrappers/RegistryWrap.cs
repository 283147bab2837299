/*
 * Reads and writes registry values in one of two ways. The static Registry helpers take a full key
 * path; the other branch works directly under HKEY_LOCAL_MACHINE, in the view that matches the
 * operating system's bitness. The short overloads pass false and so use the static helpers. GetKey
 * opens a subkey of HKEY_LOCAL_MACHINE and wraps it.
 */
using DalteNo.Logs;
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;

namespace DalteNo.Wrappers {
	public class RegistryWrap : IRegistry, IRegistryWrap {
		/// <summary>
		/// The registry exists only on Windows.
		/// </summary>
		public bool IsAvailable => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

		public object GetValue(string keyName, string valueName, object defaultValue) {
			return GetValue(keyName, valueName, defaultValue, false);
		}
		public object GetValue(string keyName, string valueName, object defaultValue, bool useNativeRegistryHive) {
			if (!useNativeRegistryHive) {
				// Here keyName must begin with a root such as HKEY_LOCAL_MACHINE. A missing key
				// yields null rather than defaultValue.
				return Registry.GetValue(keyName, valueName, defaultValue);
			}
			// WOW in this case we get a 64 bit hive regardless of what the process is
			var registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
			// In this branch keyName is relative to HKEY_LOCAL_MACHINE, without the root prefix.
			using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
			using (var key = hklm.OpenSubKey(keyName, false)) {
				// A missing value inside an existing key returns defaultValue.
				if (key != null) return key.GetValue(valueName, defaultValue);
				Logging.LogEvent(LoggingLevel.Warning, $"RegistryWrap: Could not open registry at {keyName}:{valueName}");
				return defaultValue;
			}
		}

		public bool SetValue(string keyName, string propertyName, object value) {
			return SetValue(keyName, propertyName, value, false);
		}
		public bool SetValue(string keyName, string propertyName, object value, bool useNativeRegistryHive) {
			if (!useNativeRegistryHive) {
				Registry.SetValue(keyName, propertyName, value);
				return true;
			}
			var registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
			using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
			using (RegistryKey key = hklm.OpenSubKey(keyName, true)) {
				if (key != null) key.SetValue(propertyName, value);
				// Returns false only when the key cannot be opened for writing. The static branch
				// above always reports true, because Registry.SetValue creates missing keys.
				return key != null;
			}
		}
		public IRegistryKey GetKey(string keyName) {
			return new RegistryKeyWrap(Registry.LocalMachine.OpenSubKey(keyName));
		}

		IRegistryKeyWrap IRegistryWrap.GetKey(string keyName) {
			return new RegistryKeyWrap(Registry.LocalMachine.OpenSubKey(keyName));
		}
	}
}
