using System;
using DalteNo.Configurations.Utilities;

namespace DalteNo.Configurations
{
    /// <summary>
    /// Applies only to fields, at most once each, since AllowMultiple stays at its default.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class ConfigKeyAttribute : Attribute
    {
        public string Description { get; }
        public Type Type { get; }
        /// <summary>
        /// No default is assigned, so unless set this holds the enum's zero value.
        /// </summary>
        public AgentsSupported AgentsSupported { get; set; }

        // For use when AgentsSupported is Framework or All
        public string SupportedAfterFramework { get; set; } = "19.1.3";

        // For use when AgentsSupported is Core or All
        public string SupportedAfterCore { get; set; }= "1.0.0";

        public string[] SupportedValues { get; set; } = null;

        /// <summary>
        /// Set this to true if the config key stores sensitive data, such as usernames,
        /// passwords, database connection strings, etc. For example, if the key represents
        /// the username part of a database connection string, set IsSensitive to true.
        /// </summary>
        public bool IsSensitive { get; set; }

        /// <summary>
        /// Set this to true if the config key stores secret data, such as keys or
        /// password (this is a subset of IsSensitive).
        /// </summary>
        public bool IsSecret { get; set; }

        /// <summary>
        /// Description and Type are set only here; the settable properties come from named
        /// arguments where the attribute is applied.
        /// </summary>
        public ConfigKeyAttribute(string description, Type type)
        {
            Description = SafeStringIntern.Intern(description);
            Type = type;
        }
    }
}
