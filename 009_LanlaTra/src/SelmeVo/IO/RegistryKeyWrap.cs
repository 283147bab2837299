using DalteNo.Wrappers;
using Microsoft.Win32;
using System;

namespace SelmeVo.IO
{
	/// <summary>
	/// An implementation of <see cref="IRegistryKey"/>.
	/// </summary>
	internal class RegistryKeyWrap : IRegistryKey, IDisposable
	{
		/// <summary>
		/// May be null when the wrapped key did not exist; every member except Dispose then throws
		/// NullReferenceException.
		/// </summary>
		private RegistryKey _registryKey;
		private bool _disposed = false;

		/// <summary>
		/// Initializes the inner registry key.
		/// </summary>
		/// <param name="registryKey"></param>
		public RegistryKeyWrap(RegistryKey registryKey)
		{
			_registryKey = registryKey;
		}

		/// <summary>
		/// Calls the <see cref="RegistryKey.GetSubKeyNames"/>.
		/// </summary>
		/// <returns></returns>
		public string[] GetSubKeyNames()
		{
			// Throws once disposed, because the inner key is set to null.
			return _registryKey.GetSubKeyNames();
		}

		/// <summary>
		/// Overload of <see cref="RegistryKey.GetValue(string, object)"/>.
		/// </summary>
		/// <param name="valueName"></param>
		/// <param name="defaultValue"></param>
		/// <returns></returns>
		public object GetValue(string valueName, object defaultValue)
		{
			return _registryKey.GetValue(valueName, defaultValue);
		}

		/// <summary>
		/// Overload of <see cref="RegistryKey.OpenSubKey(string)"/>.
		/// </summary>
		/// <param name="keyName"></param>
		/// <returns></returns>
		public IRegistryKey OpenSubKey(string keyName)
		{
			// The returned wrapper owns a new handle and must be disposed separately from this
			// one.
			return new RegistryKeyWrap(_registryKey.OpenSubKey(keyName));
		}

		/// <summary>
		/// Trivial dispose as advised in documentation by Microsoft.
		/// </summary>
		public void Dispose()
		{
			// No finalizer is declared, so only Dispose(true) ever runs; repeated calls are
			// harmless because the inner key is nulled.
			Dispose(true);
			// Suppress finalization.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Trivial dispose as advised in documentation by Microsoft.
		/// </summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose(bool disposing)
		{
			// Check to see if Dispose has already been called.
			if (!_disposed)
			{
				// If disposing equals true, dispose all managed
				// and unmanaged resources.
				if (disposing)
				{
					// Dispose managed resources.
					if (_registryKey != null)
					{
						// Nulling after dispose keeps a second Dispose call from closing the key
						// twice.
						_registryKey.Dispose();
						_registryKey = null;
					}
				}
			}
		}
	}
}
