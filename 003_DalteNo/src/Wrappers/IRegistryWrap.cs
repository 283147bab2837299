/*
 * Wraps registry access. IRegistryWrap reads values by key path, taking a defaultValue and
 * optionally the native registry hive. It also writes values and opens disposable IRegistryKeyWrap
 * keys for walking subkeys.
 */
using System;
using Microsoft.Win32;

namespace DalteNo.Wrappers
{
	public interface IRegistryKeyWrap : IDisposable
	{
		string[] GetSubKeyNames();

		object GetValue(string valueName, object defaultValue);

		IRegistryKeyWrap OpenSubKey(string keyName);
	}

	public interface IRegistryWrap
	{
		bool IsAvailable { get; }

		object GetValue(string keyName, string valueName, object defaultValue);

		object GetValue(string keyName, string valueName, object defaultValue, bool useNativeRegistryHive);

		/// <summary>
		/// The bool result reports whether the write succeeded.
		/// </summary>
		bool SetValue(string keyName, string propertyName, object value);

		bool SetValue(string keyName, string propertyName, object value, bool useNativeRegistryHive);

		IRegistryKeyWrap GetKey(string keyName);
	}
}
