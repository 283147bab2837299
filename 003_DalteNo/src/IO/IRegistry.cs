/*
 * Abstracts registry reads: IRegistry reads a value by key path or opens a key, and the disposable
 * IRegistryKey lists, reads and opens subkeys.
 */
using System;

namespace DalteNo.IO
{
    public interface IRegistry
    {
        object GetValue(string keyName, string valueName, object defaultValue);
        IRegistryKey GetKey(string keyName);
    }

    public interface IRegistryKey : IDisposable
    {
        string[] GetSubKeyNames();
        object GetValue(string valueName, object defaultValue);
        IRegistryKey OpenSubKey(string keyName);
    }
}
