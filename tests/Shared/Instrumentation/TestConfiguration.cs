using System;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Validation;

namespace LanlaTra.Instrumentation.Tests
{
    /// <summary>
    /// Settings the instrumentation classes read, held in a dictionary (the agent's configuration
    /// sources are not under test here).
    /// </summary>
    internal sealed class TestConfiguration : IConfiguration
    {
        private readonly Dictionary<string, object> _values;

        public TestConfiguration(Dictionary<string, object> values)
        {
            _values = values;
        }

        public T GetValue<T>(string key) => _values.TryGetValue(key, out var value) ? (T)value : default;

        public IEnumerable<string> GetKeys() => _values.Keys;

        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged { add { } remove { } }

        public ConfigurationResult RequestValue(ConfigurationRequest request, bool logResolvesInTrace = true) => throw new NotSupportedException();

        public List<ConfigIssue> GetIssues() => new List<ConfigIssue>();

        public EffectiveConfigData GetEffectiveConfig() => throw new NotSupportedException();
    }
}
