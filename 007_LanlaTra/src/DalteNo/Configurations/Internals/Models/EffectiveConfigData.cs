using System;
using System.Collections.Generic;

namespace DalteNo.Configurations.Internals.Models
{
    /// <summary>
    /// A snapshot of the effective configuration.
    /// </summary>
    /// <remarks>
    /// In normal scenarios, these will all be IReadOnlyDictionary,
    /// but a mutable type uses less code given the primitive types.
    /// Whenever possible we eschew collections other than Dictionary
    /// in these types for ease of serialization.
    /// </remarks>
    public class EffectiveConfigData
    {
        /// <summary>
        /// Keyed by canonical <see cref="EffectiveConfigValue.CanonicalName"/>
        /// </summary>
        public Dictionary<string, EffectiveConfigValue> EffectiveConfigValues { get; } = new();

        /// <summary>
        /// Keyed by file name
        /// </summary>
        public Dictionary<string, EffectiveConfigFile> UserConfigFiles { get; } = new();

        /// <summary>
        /// Keyed by canonical name (CAPS with underscores)
        /// </summary>
        public Dictionary<string, EffectiveConfigValue> EnvironmentConfigValues { get; } = new();

        /// <summary>
        /// Has no comment stating its key, unlike the dictionaries above it.
        /// </summary>
        public Dictionary<string, EffectiveConfigValue> TeamServerConfigValues { get; } = new();
        
        /// <summary>
        /// The time is taken in UTC when the snapshot is built, not when it is reported.
        /// </summary>
        public DateTime ReportTime { get; } = DateTime.UtcNow;

        public string Status { get; set; }
        
        public EffectiveConfigData() { }
    }

    /// <summary>
    /// Contains a file name and mapping of effective (canonical) config names
    /// and their file values.
    /// </summary>
    /// <remarks>
    /// Examples:
    ///   .NET Framework: web.config, app.config, ExeName.exe.config
    ///   .NET Core: appsettings.json, appsettings.Development.json
    ///   User: User-specified value, only when env data was read from user settings or specific file(s)
    /// </remarks>
    public class EffectiveConfigFile
    {
        /// <summary>
        /// File name such as "web.config" or "appsettings.json"
        /// </summary>
        public required string FilePath { get; init; }
        
        /// <summary>
        /// Keyed by canonical <see cref="EffectiveConfigValue.CanonicalName"/>
        /// Holds all the values in the file.
        /// </summary>
        public Dictionary<string, EffectiveConfigValue> Values { get; } = new();
    }
    
    /// <summary>
    /// Contains an effective config value and source information for logging and external diagnostics,
    /// usually launched from debug/diagnostics menu, not from typical operation.
    /// </summary>
    public class EffectiveConfigValue
    {
        /// <summary>
        /// This is the key of the dictionaries that hold the value, so it must match the key the
        /// value was stored under, or lookups and diagnostics will disagree.
        /// </summary>
        public required string CanonicalName { get; init; }

        /// <summary>
        /// Normalized name by which this was retrieved.
        /// </summary>
        public required string Name { get; init; }
        
        /// <summary>
        /// The last string value obtained by the provider for the requested key.
        /// </summary>
        public required string Value { get; init; }
        
        /// <summary>
        /// Which allowed source returned the value.
        /// </summary>
        public required EffectiveConfigSource Source { get; init; }

        /// <summary>
        /// An identifying name such as "web.config" or "appsettings.Development.json"
        /// </summary>
        public string FileName { get; init; }
    }
}
