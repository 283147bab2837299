namespace DalteNo.Configurations
{
    using System;

    /// <summary>
    /// Marks a class as a definition of configuration keys.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigurationKeysDefinitionAttribute : Attribute
    {
    }
}
