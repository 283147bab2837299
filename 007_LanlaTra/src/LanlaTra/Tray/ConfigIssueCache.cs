/*
 * Caches the configuration's issues as strings, building them on the first request and throwing
 * them away whenever the configuration raises its change event, so the next request rebuilds them.
 * One lock guards both the reset and the rebuild, so a change that arrives mid-rebuild waits until
 * the rebuild finishes. Dispose detaches the handler.
 */
using System;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Configurations.Validation;

namespace LanlaTra.Tray
{
    /// <inheritdoc cref="IConfigIssueCache" />
    public class ConfigIssueCache : IConfigIssueCache, IDisposable
    {
        private readonly IConfiguration _config;
        private IReadOnlyCollection<string> _cache;
        private readonly object _lock = new object();

        /// <summary>
        /// Default Constructor
        /// </summary>
        /// <param name="config">Config instance</param>
        public ConfigIssueCache(IConfiguration config)
        {
            _config = config;
            _config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            lock (_lock)
            {
                // Only clearing here leaves the GetIssues call to the next reader.
                _cache = null;
            }
        }

        /// <inheritdoc />
        public IReadOnlyCollection<string> GetConfigIssues()
        {
            lock (_lock)
            {
                IReadOnlyCollection<string> cache;

                // With an empty cache the first pass builds and stores the list, and the second
                // pass reads it back and breaks; an empty issue list is still a non-null cache.
                while (true)
                {
                    cache = _cache;
                    if (cache != null) break;


                    var configIssues = _config.GetIssues();
                    var stringIssues = new List<string>();
                    foreach (var issue in configIssues)
                    {
                        stringIssues.Add(issue.ToString());
                    }

                    cache = stringIssues;
                    _cache = cache;
                }

                return cache;
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Until this runs, the configuration's event holds a reference to this instance.
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
