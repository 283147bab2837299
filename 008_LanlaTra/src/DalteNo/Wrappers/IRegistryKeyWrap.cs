/*
 * Disposable registry key wrapper for listing subkeys, reading values with a default, and opening
 * subkeys.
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
}
