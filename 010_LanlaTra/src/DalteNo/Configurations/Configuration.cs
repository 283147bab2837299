using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations.Internals;
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.ValueProviders;
using DalteNo.Configurations.Internals.ValueSources;
using DalteNo.Configurations.Validation;
using DalteNo.Logs;
using NLog;

namespace DalteNo.Configurations
{
    /// <summary>
    /// The agent's settings. A setting is looked up under every name its key translates to, in
    /// each value provider in turn by ascending Order (the first provider that has it wins),
    /// adjusted by the value overriders and converted to the requested type; a value that does not
    /// convert is passed over for the next provider, and a setting no provider has takes the
    /// type's default. Values are cached until a value source reports a change, which raises
    /// ConfigChanged with the keys whose values changed.
    /// </summary>
    public class Configuration : IConfiguration
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("Configuration");

        private readonly IValueProvidersContainer _providers;
        private readonly ITranslationBuilder _translationBuilder;
        private readonly IValueConvertersContainer _converters;
        private readonly IValueOverridersContainer _overriders;
        private readonly KeyGenerator _keyGenerator;
        private readonly ConcurrentDictionary<(string Key, Type Format), object> _cache = new ConcurrentDictionary<(string Key, Type Format), object>();
        private readonly List<IValueSource> _sources = new List<IValueSource>();

        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        public Configuration(
            IValueProvidersContainer providers,
            ITranslationBuilder translationBuilder,
            IValueConvertersContainer converters,
            IValueOverridersContainer overriders,
            KeyGenerator keyGenerator)
        {
            _providers = providers;
            _translationBuilder = translationBuilder;
            _converters = converters;
            _overriders = overriders;
            _keyGenerator = keyGenerator;

            // A source may hand SourceChanged on to sources it creates in Initialize, so the handler
            // is attached first.
            foreach (var source in _providers.GetOrderedProviders().Select(x => x.Source).Where(x => x != null).Distinct())
            {
                source.SourceChanged += OnSourceChanged;
                if (!source.IsInitialized)
                {
                    source.Initialize();
                }

                _sources.Add(source);
            }

            foreach (var source in _sources)
            {
                source.StartMonitoringForChanges(this);
            }
        }

        public T GetValue<T>(string key)
        {
            return (T)_cache.GetOrAdd((key, typeof(T)), k => Resolve(k.Key, k.Format));
        }

        public IEnumerable<string> GetKeys()
        {
            return _keyGenerator.Keys();
        }

        public ConfigurationResult RequestValue(ConfigurationRequest request, bool logResolvesInTrace = true)
        {
            foreach (var provider in _providers.GetOrderedProviders())
            {
                var response = provider.HandleRequest(request);
                if (response == null || !response.Handled)
                {
                    continue;
                }

                foreach (var overrider in _overriders.GetOverrides())
                {
                    overrider.ApplyOverrides(request, response);
                }

                if (_converters.TryConvert(request.RequestedFormat, response.Value, out var converted))
                {
                    if (logResolvesInTrace)
                    {
                        Logger.Trace(() => $"Resolved {request} from {provider.FriendlyName} ({response.SourceTranslation}).");
                    }

                    return ConfigurationResult.Handled(converted, request, response, provider);
                }

                Logger.Warn(() => $"The value {provider.FriendlyName} gives for {request.OriginalKey} is not a valid {request.RequestedFormat.Name}; it is ignored.");
            }

            return ConfigurationResult.Unhandled(_converters.GetDefaultValue(request.RequestedFormat), request);
        }

        public List<ConfigIssue> GetIssues()
        {
            return _sources.Where(x => x.Issues != null).SelectMany(x => x.Issues).ToList();
        }

        public EffectiveConfigData GetEffectiveConfig()
        {
            var effectiveConfig = new EffectiveConfigData();
            var keys = GetKeys().ToList();
            foreach (var provider in _providers.GetOrderedProviders())
            {
                provider.PopulateEffectiveConfig(effectiveConfig, keys);
            }

            return effectiveConfig;
        }

        private object Resolve(string key, Type format)
        {
            var translation = _translationBuilder.Build(key);
            return RequestValue(new ConfigurationRequest(format, key, translation.TranslatedDialects)).FormattedValue;
        }

        /// <summary>
        /// Re-reads every setting read so far and reports those whose value changed.
        /// </summary>
        private void OnSourceChanged(object sender, SourceChangedEventArgs e)
        {
            var previous = _cache.ToArray();
            _cache.Clear();

            var changedKeys = new List<string>();
            foreach (var entry in previous)
            {
                var current = _cache.GetOrAdd(entry.Key, k => Resolve(k.Key, k.Format));
                if (!ValuesEqual(entry.Value, current) && !changedKeys.Contains(entry.Key.Key))
                {
                    changedKeys.Add(entry.Key.Key);
                }
            }

            if (changedKeys.Count > 0)
            {
                Logger.Info(() => $"Configuration changed: {string.Join(", ", changedKeys)}.");
                ConfigChanged?.Invoke(this, new ConfigValuesChangedEventArgs(changedKeys));
            }
        }

        private static bool ValuesEqual(object left, object right)
        {
            if (left is string[] leftArray && right is string[] rightArray)
            {
                return leftArray.SequenceEqual(rightArray);
            }

            return Equals(left, right);
        }
    }
}
