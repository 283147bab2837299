using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;

namespace LanlaTra.Diagnostics
{
    /// <summary>
    /// Caches the list of all <see cref="DalteNo.Configurations.Validation.ConfigIssue">configuration issues</see>
    /// that have been discovered by the library's configuration subsystem.
    /// </summary>
    /// <remarks>
    /// This object is associated with the library's configuration subsystem, and will be invalidated each time
    /// a configuration is revalidated.
    ///
    /// This object is NOT designed to be a data source for diagnostic profiling (where a list of current
    /// configuration issues are emitted as a diagnostic event).  It is only designed to display the most recent
    /// list of validation issues at startup.   This is because diagnostic profiles can occur out of band (relative
    /// to configuration events) and this object's cache will be invalidated each time configuration is reloaded.
    /// </remarks>
    public class ConfigIssueCache : IConfigIssueCache, IDisposable
    {
        private readonly IConfiguration _config;
        private readonly object _lock = new object();
        private IReadOnlyCollection<string> _cache;

        /// <summary>
        /// Creates a new config issue cache instance.
        /// </summary>
        /// <param name="config">The configuration subsystem for the library.</param>
        public ConfigIssueCache(IConfiguration config)
        {
            _config = config;
            // Subscribing here ties the cache to config reloads. Dispose must run to detach it, or
            // the configuration keeps this instance alive.
            _config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            lock (_lock)
            {
                // Only drops the cached list. The next call to GetConfigIssues rebuilds it from
                // the configuration.
                _cache = null;
            }
        }

        /// <summary>
        /// Retrieves a cached list of <see cref="DalteNo.Configurations.Validation.ConfigIssue">configuration issues</see>
        /// that have been detected in the library's configuration subsystem.
        /// </summary>
        /// <returns>A cached list of configuration issues</returns>
        public IReadOnlyCollection<string> GetConfigIssues()
        {
            lock (_lock)
            {
                // The loop rebuilds the list until a non-null cache is set. Because the lock is
                // held, a config reload cannot clear it during the rebuild.
                while (_cache == null)
                {
                    var issues = _config
                        .GetIssues()
                        .Select(issue => issue.ToString())
                        .ToList();
                    // Keeps an existing cache if one is already set, so only the first built list
                    // is stored.
                    _cache = _cache ?? issues;
                }
                return _cache;
            }
        }

        /// <summary>
        /// Disposes of this object, cleaning up resources.
        /// </summary>
        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
