using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Validation;
using System;
using System.Collections.Generic;

namespace DalteNo.Configurations
{
    /// <summary>
    /// Contract for reading merged configuration from several named providers. GetValue never
    /// reports why a value is missing, so callers that must tell a missing key from a default
    /// should use RequestValue, whose result can also reject a value whose trust level is below the
    /// minimum requested.
    /// </summary>
    public interface IConfiguration
    {
        /// <summary>
        /// Returns the configured value from the key/value pairs.
        /// Returns the converted value or default if the setting is missing or cannot be
        /// cast to the specified type.
        /// </summary>
        T GetValue<T>(string key);

        /// <summary>
        /// Returns all keys from the key/value pairs.
        /// </summary>
        IEnumerable<string> GetKeys();

        /// <summary>
        /// Raised when configuration values change, so values read earlier through GetValue or
        /// RequestValue may be out of date.
        /// </summary>
        event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        /// <summary>
        /// Request a value along with minimum acceptable Trust Level remote config.
        /// If the key can be found and meets the minimum TL requirements the converted
        /// value will be returned. Otherwise the default value cast to T will be returned.
        /// </summary>
        /// <param name="request">Configuration request.</param>
        /// <param name="logResolvesInTrace">When true the config resolution will be logged 
        /// in trace.
        /// </param>
        /// <returns>Configuration result.</returns>
        ConfigurationResult RequestValue(ConfigurationRequest request, bool logResolvesInTrace = true);

        /// <summary>
        /// Obtain a copy of any issues that have been generated regarding configuration.
        /// </summary>
        List<ConfigIssue> GetIssues();

        /// <summary>
        /// Retrieves the effective configuration settings.
        /// </summary>
        /// <returns>An <see cref="EffectiveConfigData"/> object containing the current effective configuration.</returns>
        EffectiveConfigData GetEffectiveConfig();
    }
}
