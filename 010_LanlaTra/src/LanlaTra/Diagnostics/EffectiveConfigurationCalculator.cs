/*
 * Computes the list of non-default configuration keys lazily and caches it under a lock, dropping
 * the cache whenever the configuration raises ConfigChanged, so that the next read recomputes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Configurations.Internals.Helpers;

namespace LanlaTra.Diagnostics
{
  public class EffectiveConfigurationCalculator : IDisposable
  {
    private readonly NonDefaultConfigurationReporter _defaultConfigurationReporter;
    private readonly IConfiguration _configuration;

    private IReadOnlyCollection<DefaultConfigurationReporterResult>? _cache;

    private readonly object _lock = new object();

    public EffectiveConfigurationCalculator(NonDefaultConfigurationReporter defaultConfigurationReporter, IConfiguration configuration)
    {
      _defaultConfigurationReporter = defaultConfigurationReporter;
      _configuration = configuration;
      configuration.ConfigChanged += OnConfigChanged;
    }

    public IReadOnlyCollection<DefaultConfigurationReporterResult> GetEffectiveConfiguration()
    {
      lock (_lock)
      {
        // The first call, and the first call after a change, builds and stores the list, and later
        // calls return that same instance; ToList copies the results, so the reporter is
        // enumerated only once per rebuild.
        return _cache ?? (_cache = GetEffectiveConfigurationImpl());
      }
    }

    private IReadOnlyCollection<DefaultConfigurationReporterResult> GetEffectiveConfigurationImpl()
    {
      return _defaultConfigurationReporter.GetNonDefaultKeys().ToList();
    }

    private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
    {
      // Only the cache is cleared here, and the new list is built on the next
      // GetEffectiveConfiguration call.
      _cache = null;
    }

    public void Dispose()
    {
      // Unsubscribing stops change notifications and releases the configuration's reference to
      // this handler.
      _configuration.ConfigChanged -= OnConfigChanged;
    }
  }
}
