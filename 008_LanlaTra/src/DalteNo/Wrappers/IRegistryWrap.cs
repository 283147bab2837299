namespace DalteNo.Wrappers
{
    /// <summary>
    /// Check IsAvailable before calling anything else, because it reports whether this wrapper
    /// works in the current environment.
    /// </summary>
    public interface IRegistryWrap
    {
        /// <summary>
        /// Whether or not this wrapper class will work in the current environment.
        /// </summary>
        bool IsAvailable { get; }

        object GetValue(string keyName, string valueName, object defaultValue);

        /// <summary>
        /// useNativeRegistryHive selects the native hive instead of the default view.
        /// </summary>
        object GetValue(string keyName, string valueName, object defaultValue, bool useNativeRegistryHive);

        /// <summary>
        /// Returns whether the write succeeded.
        /// </summary>
        bool SetValue(string keyName, string propertyName, object value);

        bool SetValue(string keyName, string propertyName, object value, bool useNativeRegistryHive);

        IRegistryKeyWrap GetKey(string keyName);
    }
}
