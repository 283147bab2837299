namespace DalteNo.Wrappers
{
    public interface IRegistry
    {
        bool IsAvailable { get; }

        object GetValue(string keyName, string valueName, object defaultValue);

        object GetValue(string keyName, string valueName, object defaultValue, bool useNativeRegistryHive);

        bool SetValue(string keyName, string propertyName, object value);

        bool SetValue(string keyName, string propertyName, object value, bool useNativeRegistryHive);

        IRegistryKey GetKey(string keyName);
    }
}
