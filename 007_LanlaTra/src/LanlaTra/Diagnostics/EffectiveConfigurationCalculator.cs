/*
 * Caches the list of configuration keys that the reporter finds with non-default values and drops
 * that list whenever the configuration raises ConfigChanged. The first GetEffectiveConfiguration
 * call after construction or after a change runs the reporter and stores its result. Later calls
 * return the stored list until the next change.
 */
using DalteNo.Configurations;
using DalteNo.Configurations.Internals.Helpers;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Diagnostics
{
    public class EffectiveConfigurationCalculator : System.IDisposable
    {
        private readonly NonDefaultConfigurationReporter _defaultConfigurationReporter;
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Null means nothing is cached, so the next read rebuilds the list.
        /// </summary>
        private IReadOnlyCollection<DefaultConfigurationReporterResult> _cache;
        private readonly object _lock = new object();

        public EffectiveConfigurationCalculator(NonDefaultConfigurationReporter defaultConfigurationReporter, IConfiguration configuration)
        {
            _defaultConfigurationReporter = defaultConfigurationReporter;
            _configuration = configuration;
            _configuration.ConfigChanged += OnConfigChanged;
        }

        public IReadOnlyCollection<DefaultConfigurationReporterResult> GetEffectiveConfiguration()
        {
            lock (_lock)
            {
                var result = _cache;
                if (result == null)
                {
                    result = GetEffectiveConfigurationImpl();
                    _cache = result;
                }
                return result;
            }
        }

        private IReadOnlyCollection<DefaultConfigurationReporterResult> GetEffectiveConfigurationImpl()
        {
            // ToList materializes the reporter's sequence, so the cached value holds fixed results
            // rather than a deferred query.
            return _defaultConfigurationReporter.GetNonDefaultKeys().ToList();
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Clearing the cache makes the next GetEffectiveConfiguration call rebuild the list
            // from current values.
            _cache = null;
        }

        public void Dispose()
        {
            // Detaching the handler stops the configuration from invoking this instance after
            // disposal.
            _configuration.ConfigChanged -= OnConfigChanged;
        }
    }
}
