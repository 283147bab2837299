using System;

namespace DalteNo.Configurations
{
    /// <summary>
    /// Indicates that a class should define configuration keys.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ConfigurationKeysDefinitionAttribute : Attribute
    {
    }
}
