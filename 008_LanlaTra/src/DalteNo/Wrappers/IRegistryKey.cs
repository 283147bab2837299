using System;

namespace DalteNo.Wrappers
{
    public interface IRegistryKey : IDisposable
    {
        string[] GetSubKeyNames();

        object GetValue(string valueName, object defaultValue);

        IRegistryKey OpenSubKey(string keyName);
    }
}
