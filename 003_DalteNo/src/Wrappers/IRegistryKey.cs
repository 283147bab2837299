/*
 * Disposable registry key abstraction; opening a subkey or reading a value may return null, so
 * callers must check the result.
 */
using System;
using JetBrains.Annotations;

namespace DalteNo.Wrappers
{
	public interface IRegistryKey : IDisposable
	{
		string[] GetSubKeyNames();
		
		[CanBeNull]
		IRegistryKey OpenSubKey([NotNull] string keyName);
		
		[CanBeNull]
		object GetValue([NotNull] string valueName, object defaultValue);
	}
}
