/*
 * Sits in front of an IConfigProvider and turns its untyped values into strings, string arrays,
 * ints and bools, with one concurrent dictionary cache per type. Only lookups where both Features
 * and AppCreationSettings are null use or fill the caches; every other lookup goes to the inner
 * provider. Missing or unparsable values become a default (empty string, null array, 0 or false),
 * and those defaults are cached too. After StartMonitoringForChanges, a change notification from
 * the inner provider replaces all four dictionaries with new ones before the event is passed on,
 * so later reads refill from the provider.
 */
using System;
using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using DalteNo.Logs;
using DalteNo.CommonConfig.Providers;
using DalteNo.CommonConfig.Serialization;

// ReSharper disable once CheckNamespace

namespace DalteNo.CommonConfig.Providers
{
    /// <summary>
    /// Abstracts Configuration from the rest of the Library.
    /// </summary>
    public class CachingConfigProvider
    {
        /// <summary>
        /// These are the per-type caches keyed by config name. They are not readonly because
        /// InitializeStructures swaps in new instances to clear them.
        /// </summary>
        private IConcurrentDictionary<string, bool> _boolData;
        private IConcurrentDictionary<string, int> _intData;
        private IConcurrentDictionary<string, string> _stringData;
        private IConcurrentDictionary<string, string[]> _stringArrayData;

        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        private readonly IDataStructureFactory _dataStructureFactory;
        private readonly IConfigProvider _internalProvider;


        public CachingConfigProvider(IDataStructureFactory dataStructureFactory, IConfigProvider configProvider)
        {
            _internalProvider = configProvider;
            _dataStructureFactory = dataStructureFactory;
            // The dictionaries must exist before any getter runs, since every default lookup
            // probes them first.
            InitializeStructures();
        }

        private void InitializeStructures()
        {
            _boolData = _dataStructureFactory.BuildConcurrentDictionary<string, bool>();
            _intData = _dataStructureFactory.BuildConcurrentDictionary<string, int>();
            _stringData = _dataStructureFactory.BuildConcurrentDictionary<string, string>();
            _stringArrayData = _dataStructureFactory.BuildConcurrentDictionary<string, string[]>();
        }

        public string GetStringValue(string name, Features features, AppCreationSettings appSettings)
        {
            string cachedValue = null;

            // caching available for default feature set only
            if ((features == null) && (appSettings == null) && _stringData.TryGetValue(name, out cachedValue))
            {
                return cachedValue;
            }

            // if key does not exist, internal config provider sets it to null.
            if (_internalProvider.GetValue(name, out object valueObject, features, appSettings))
            {
                // A key that is present but null reads as an empty string, the same result as a
                // missing key.
                if (valueObject == null)
                {
                    cachedValue = string.Empty;
                }
                else if (valueObject is string[] valueArray)
                {
                    // Array values are joined with a bare comma, e.g. ["a","b"] becomes "a,b".
                    cachedValue = string.Join(",", valueArray);
                }
                else
                {
                    cachedValue = valueObject.ToString();
                }
            }
            else
            {
                Logging.LogDebug(() =>$"CachingConfigProvider.GetStringValue internal IConfigProvider did not have value for key:'{name}'.");
            }

            // ensure that the API URL is in connonical form
            if (name == "api.url")
            {
                // A missing or relative value fails this absolute-URI check and is replaced by the
                // default URL. This normalisation runs for every api.url lookup, with or without
                // features, and before caching, so the cache holds the normalised form.
                if (!Uri.IsWellFormedUriString(cachedValue, UriKind.Absolute))
                {
                    Logging.LogWarning($"Invalid URL specified via config:'{cachedValue}'. Falling back to default: https://app.teamserver.example");
                    cachedValue = "https://app.teamserver.example";
                }
                else
                {
                    Uri parsedUri = new Uri(cachedValue);
                    if (parsedUri.AbsolutePath.Length > 1)
                    {
                        cachedValue = parsedUri.AbsoluteUri.Substring(0, parsedUri.AbsoluteUri.Length - parsedUri.AbsolutePath.Length);
                    }
                }

            }

            if (cachedValue == null)
            {
                cachedValue = string.Empty;
            }

            // store default feature results
            if ((features == null) && (appSettings == null))
            {
                // The update delegate keeps the entry already stored, so if another thread cached
                // this name first, its value stays in the cache. The value returned here is still
                // the one just computed.
                _stringData.AddOrUpdate(name, cachedValue, (key, value) => value);
            }

            return cachedValue;
        }

        /// <summary>
        /// Shared by every split in GetStringArrayValue; only commas delimit entries.
        /// </summary>
        private static readonly char[] _separator = new char[] { ',' };

        public string[] GetStringArrayValue(string name, Features features, AppCreationSettings appSettings)
        {
            string[] value = null;

            // caching available for default feature set only
            if ((features == null) && (appSettings == null) && _stringArrayData.TryGetValue(name, out value))
            {
                return value;
            }

            // if key does not exist, internal config provider sets it to null.
            if (_internalProvider.GetValue(name, out object valueObject, features, appSettings))
            {
                // A native array is returned as is. A non-empty string is split on commas, empty
                // pieces are dropped and each piece is trimmed, e.g. "a, b,,c " gives
                // ["a","b","c"]. Any other value, including null or an empty string, leaves the
                // result null.
                if (valueObject is string[] valueArray)
                {
                    value = valueArray;
                }
                else if (valueObject is string valueString && !string.IsNullOrEmpty(valueString))
                {
                    value = valueString.Split(_separator, StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < value.Length; ++i)
                    {
                        value[i] = value[i].Trim();
                    }
                }
            }
            else
            {
                Logging.LogDebug(() => $"CachingConfigProvider.GetStringArrayValue internal IConfigProvider did not have value for key:'{name}'");
            }

            // store default feature results
            if ((features == null) && (appSettings == null))
            {
                // Null results are cached as well, so a missing key keeps returning null from the
                // cache until the caches are rebuilt.
                _stringArrayData.AddOrUpdate(name, value, (key, existingValue) => existingValue);
            }

            return value;
        }

        public void UpdateConfig(SerializableDictionary<string, string> values)
        {
            // Goes straight to the inner provider and does not clear the caches here. Only a
            // change notification, once monitoring has started, rebuilds them.
            _internalProvider.UpdateConfig(values);
        }

        public int GetIntValue(string name, Features features, AppCreationSettings appSettings)
        {
            // Stays 0 when the key is missing or parsing throws, and that 0 is cached like any
            // other result.
            int value = default(int);

            // only care about the default feature caching
            if ((features == null) && (appSettings == null) && _intData.TryGetValue(name, out int cachedValue))
            {
                return cachedValue;
            }

            // if key does not exist, internal config provider sets it to null. all config values that are int have defaults.
            if (_internalProvider.GetValue(name, out object valueObject, features, appSettings))
            {
                try
                {
                    if (valueObject is string valueString)
                    {
                        // .net system.configuration appSettings doesn't like numeric separators so we strip them out since it is valid yaml to have them.
                        valueString = valueString.Replace("_", "");
                        // For example, "1_000" becomes "1000" and parses to 1000, while "12abc"
                        // throws and is caught below, leaving 0.
                        value = int.Parse(valueString);
                    }
                    else
                    {
                        // Any boxed number type converts here; a value past int range throws
                        // and falls back to 0.
                        value = Convert.ToInt32(valueObject);
                    }
                }
                catch
                {
                    Logging.LogWarning(
                        "CachingConfigProvider internal IConfigProvider had invalid int value for key:'{0}'", name);
                }
            }
            else
            {
                Logging.LogDebug(() => $"CachingConfigProvider.GetIntValue internal IConfigProvider did not have value for key:'{name}'");
            }

            // store default feature results
            if ((features == null) && (appSettings == null))
            {
                _intData.AddOrUpdate(name, value, (key, existingValue) => existingValue);
            }

            return value;
        }

        public bool GetBoolValue(string name, Features features, AppCreationSettings appSettings)
        {
            bool value = false;

            // caching available for default feature set only
            if ((features == null) && (appSettings == null) && _boolData.TryGetValue(name, out var cachedValue))
            {
                return cachedValue;
            }

            // if key does not exist, internal config provider sets it to null.
            if (_internalProvider.GetValue(name, out object valueObject, features, appSettings))
            {
                try
                {
                    // bool.Parse accepts True or False in any letter case, with surrounding
                    // whitespace. Any other text throws. A non-string value must be a boxed bool:
                    // null or another type throws on the cast, and the result stays false.
                    if (valueObject is string valueString)
                    {
                        value = bool.Parse(valueString);
                    }
                    else
                    {
                        value = (bool)valueObject;
                    }
                }
                catch
                {
                    Logging.LogWarning(
                        "CachingConfigProvider internal IConfigProvider had invalid bool value for key:'{0}'", name);
                }
            }
            else
            {
                Logging.LogDebug(() => $"CachingConfigProvider.GetBoolValue internal IConfigProvider did not have value for key:'{name}'");
            }

            // store default feature results
            if ((features == null) && (appSettings == null))
            {
                _boolData.AddOrUpdate(name, value, (key, existingValue) => existingValue);
            }

            return value;
        }

        public void StartMonitoringForChanges()
        {
            // create channel for external notification
            _internalProvider.StartMonitoringForChanges();
            // Rebuilding the structures discards every cached entry at once, before subscribers
            // are told, so a handler that re-reads config gets values fresh from the provider.
            _internalProvider.ConfigChanged += (s, e) =>
            {
                // update our local caches
                this.InitializeStructures();

                // notify external subscribers
                ConfigChanged?.Invoke(this, e);
            };
        }

        public HashSet<string> GetConfigKeys()
        {
            // A new set is built on each call and filled by the inner provider; nothing here keeps
            // a reference to it.
            var keys = new HashSet<string>();
            _internalProvider.AddConfigKeysToSet(keys);
            return keys;
        }

        public void CheckForServerConfigChanges(Features currentFeatures, Features newFeatures)
        {
            _internalProvider.CheckForServerConfigChanges(currentFeatures, newFeatures);
        }

        public void CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings)
        {
            _internalProvider.CheckForAppConfigChanges(currentSettings, newSettings);
        }

        public int GetConfigVersion()
        {
            // This is the provider's own version; Config.GetConfigVersion adds the server and app
            // versions to it.
            return _internalProvider.GetConfigVersion();
        }
    }
}
