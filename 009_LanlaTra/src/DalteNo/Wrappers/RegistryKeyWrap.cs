/*
 * Wraps a RegistryKey and returns a new wrapper for each opened subkey, under either interface.
 */
using Microsoft.Win32;
using System;

namespace DalteNo.Wrappers {
	public class RegistryKeyWrap : IRegistryKey, IRegistryKeyWrap, IDisposable {
		private RegistryKey rKey;
		private bool m_disposed = false;
		public RegistryKeyWrap(RegistryKey registryKey) {
			this.rKey = registryKey;
		}

		public string[] GetSubKeyNames() {
			return rKey.GetSubKeyNames();
		}

		public object GetValue(string valueName, object defaultValue) {
			return rKey.GetValue(valueName, defaultValue);
		}

		public IRegistryKey OpenSubKey(string keyName) {
			// OpenSubKey yields null for a missing subkey. That null is wrapped rather than
			// returned, so callers get a wrapper whose inner key is null.
			return new RegistryKeyWrap(rKey.OpenSubKey(keyName));
		}

		IRegistryKeyWrap IRegistryKeyWrap.OpenSubKey(string keyName) {
			return new RegistryKeyWrap(rKey.OpenSubKey(keyName));
		}

		public void Dispose() {
			Dispose(true);	
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing) {
			if (m_disposed) 
				return;
			if (disposing) {
				if (rKey != null) {
					rKey.Dispose();
				}
				rKey = null;
			}
		}
	}
}
