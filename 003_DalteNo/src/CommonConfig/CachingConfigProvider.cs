using System;
using System.Collections.Generic;
using System.Linq;

using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using DalteNo.TeamServerMessages.AppCreate;

namespace DalteNo.CommonConfig
{
    /// <summary>
    /// Wraps one IConfigProvider and turns its raw values into typed ones. Only calls with both
    /// features and appSettings null read or fill the caches. A call with either one set always
    /// goes to the inner provider and leaves the caches alone.
    /// </summary>
    public class CachingConfigProvider
    {
        private static readonly char[] _commaSeparator = new char[] { ',' };
        private readonly IDataStructureFactory _dataStructureFactory;
        private readonly IConfigProvider _configProvider;
        private IConcurrentDictionary<string, bool> _boolCache;
        private IConcurrentDictionary<string, int> _intCache;
        private IConcurrentDictionary<string, string> _stringCache;
        private IConcurrentDictionary<string, string[]> _stringArrayCache;

        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged;

        public CachingConfigProvider(IDataStructureFactory dataStructureFactory, IConfigProvider configProvider)
        {
            this._configProvider = configProvider;
            this._dataStructureFactory = dataStructureFactory;
            this.InitializeDictionaries();
        }

        /// <summary>
        /// Builds new dictionaries instead of clearing the old ones, and runs again on every config
        /// change. A lookup already in progress may store its result in a dictionary that is being
        /// dropped, so the new one still starts empty.
        /// </summary>
        private void InitializeDictionaries()
        {
            _boolCache = _dataStructureFactory.BuildConcurrentDictionary<string, bool>();
            _intCache = _dataStructureFactory.BuildConcurrentDictionary<string, int>();
            _stringCache = _dataStructureFactory.BuildConcurrentDictionary<string, string>();
            _stringArrayCache = _dataStructureFactory.BuildConcurrentDictionary<string, string[]>();
        }

        public string GetStringValue(string name, Features features, AppCreationSettings appSettings)
        {
            string returnValue = null;
            bool featuresAndAppSettingsAreNull = features == null && appSettings == null;

            // if we have already read the value once and the caller didn't pass in new features or settings, just return the cached value
            // Caching helps avoid logspam from JsonConfigProvider when the same key gets requested multiple times, and avoids I/O checking on disk.
            //  Cached values get cleared after a reload
            if (featuresAndAppSettingsAreNull && _stringCache.TryGetValue(name, out returnValue))
            {
                return returnValue;
            }

            if (!this._configProvider.GetValue(name, out object value, features, appSettings))
            {
                Logging.LogDebug("CachingConfigProvider.GetStringValue internal IConfigProvider did not have value for key:'" + name + "'.");
            }
            else
            {
                // A found null becomes "", and an array is joined with commas, e.g. {"a","b"} ->
                // "a,b".
                if (value == null)
                {
                    returnValue = string.Empty;
                }
                else if (value is string[] stringArrayValue)
                {
                    returnValue = string.Join(",", stringArrayValue);
                }
                else
                {
                    returnValue = value.ToString();
                }
            }

            // For certain known string config values, parse and fix user error
            if (name == "api.url")
            {
                // Make sure the config value is a valid URL
                if (!Uri.IsWellFormedUriString(returnValue, UriKind.Absolute))
                {
                    Logging.LogWarning("Invalid URL specified via config:'" + returnValue + "'. Falling back to default: https://app.teamserver.example");
                    returnValue = "https://app.teamserver.example";
                }
                else
                {
                    // If user specified a URL with a path,
                    // chunk off the trailing path that is auto appended later when making requests
                    Uri uri = new Uri(returnValue);
                    if (uri.AbsolutePath.Length > 1)
                    {
                        returnValue = uri.AbsoluteUri.Substring(0, uri.AbsoluteUri.Length - uri.AbsolutePath.Length);
                    }
                }
            }

            // Callers always get "" and never null, and the "" is cached the same way.
            if (returnValue == null)
            {
                returnValue = string.Empty;
            }

            if (featuresAndAppSettingsAreNull)
            {
                _stringCache.AddOrUpdate(name, returnValue, (n, v) => v);
            }

            return returnValue;
        }

        public string[] GetStringArrayValue(string name, Features features, AppCreationSettings appSettings)
        {
            string[] returnValue = null;
            bool featuresAndAppSettingsAreNull = features == null && appSettings == null;

            // if we have already read the value once and the caller didn't pass in new features or settings, just return the cached value
            // Caching helps avoid logspam from JsonConfigProvider when the same key gets requested multiple times, and avoids I/O checking on disk.
            //  Cached values get cleared after a reload
            if (featuresAndAppSettingsAreNull && _stringArrayCache.TryGetValue(name, out returnValue))
            {
                return returnValue;
            }

            if (this._configProvider.GetValue(name, out object value, features, appSettings))
            {
                // The same array instance is returned and cached, so every later uncached-path
                // caller shares it.
                if (value is string[] stringArray)
                {
                    returnValue = stringArray;
                }
                else if (value is string str && !string.IsNullOrEmpty(str))
                {
                    // values are expected to be comma-separated
                    //  trim any whitespace in individual elements
                    returnValue = str.Split(_commaSeparator, StringSplitOptions.RemoveEmptyEntries);
                    // Splitting happens before trimming, so " a, ,b" gives "a", "", "b". A blank
                    // entry survives as "".
                    for (int i = 0; i < returnValue.Length; i++)
                    {
                        returnValue[i] = returnValue[i].Trim();
                    }
                }
            }
            else
            {
                Logging.LogDebug("CachingConfigProvider.GetStringArrayValue internal IConfigProvider did not have value for key:'{0}'", name);
            }

            // A null result is cached too, when the key is missing, the string is empty or the
            // value is of another type. Later calls then return null without asking the inner
            // provider again.
            if (featuresAndAppSettingsAreNull)
            {
                _stringArrayCache.AddOrUpdate(name, returnValue, (n, v) => v);
            }

            return returnValue;
        }

        public void UpdateConfig(SerializableDictionary<string, string> values)
        {
            this._configProvider.UpdateConfig(values);
        }

        public int GetIntValue(string name, Features features, AppCreationSettings appSettings)
        {
            int returnValue = 0;
            bool featuresAndAppSettingsAreNull = features == null && appSettings == null;

            // if we have already read the value once and the caller didn't pass in new features or settings, just return the cached value
            // Caching helps avoid logspam from JsonConfigProvider when the same key gets requested multiple times, and avoids I/O checking on disk.
            //  Cached values get cleared after a reload
            if (featuresAndAppSettingsAreNull && _intCache.TryGetValue(name, out returnValue))
            {
                return returnValue;
            }

            if (this._configProvider.GetValue(name, out object value, features, appSettings))
            {
                try
                {
                    if (value is string strValue)
                    {
                        // replaces any underscores in the number (which are allowed in PHP parsing) before converting to int
                        strValue = strValue.Replace("_", "");
                        // Example: "300_000" -> "300000" -> 300000. A bad format or a value past
                        // int range throws, and the catch below keeps 0.
                        returnValue = int.Parse(strValue);
                    }
                    else
                    {
                        // Any boxed number type converts here. A value past int range throws
                        // and the result falls back to 0.
                        returnValue = Convert.ToInt32(value);
                    }
                }
                catch
                {
                    // On any failure the result stays 0 and that 0 is cached like a real value.
                    Logging.LogWarning("CachingConfigProvider internal IConfigProvider had invalid int value for key:'{0}'", name);
                }
            }
            else
            {
                Logging.LogDebug("CachingConfigProvider.GetIntValue internal IConfigProvider did not have value for key:'{0}'", name);
            }

            if (featuresAndAppSettingsAreNull)
            {
                _intCache.AddOrUpdate(name, returnValue, (n, v) => v);
            }

            return returnValue;
        }

        public bool GetBoolValue(string name, Features features, AppCreationSettings appSettings)
        {
            bool returnValue = false;
            bool featuresAndAppSettingsAreNull = features == null && appSettings == null;

            // if we have already read the value once and the caller didn't pass in new features or settings, just return the cached value
            // Caching helps avoid logspam from JsonConfigProvider when the same key gets requested multiple times, and avoids I/O checking on disk.
            //  Cached values get cleared after a reload
            if (featuresAndAppSettingsAreNull && _boolCache.TryGetValue(name, out returnValue))
            {
                return returnValue;
            }

            if (this._configProvider.GetValue(name, out object value, features, appSettings))
            {
                try
                {
                    if (value is string strValue)
                    {
                        // The match is case-insensitive, so "True" from bool.ToString() and
                        // "false" both parse. "1" or "yes" throw and give false.
                        returnValue = bool.Parse(strValue);
                    }
                    else
                    {
                        returnValue = (bool)value;
                    }

                }
                catch
                {
                    Logging.LogWarning("CachingConfigProvider internal IConfigProvider had invalid bool value for key:'{0}'", name);
                }
            }
            else
            {
                Logging.LogDebug("CachingConfigProvider.GetBoolValue internal IConfigProvider did not have value for key:'{0}'", name);
            }

            if (featuresAndAppSettingsAreNull)
            {
                _boolCache.AddOrUpdate(name, returnValue, (n, v) => v);
            }

            return returnValue;
        }

        /// <summary>
        /// Each call adds the handler again, so calling this twice makes one change reset the
        /// caches and raise ConfigChanged twice.
        /// </summary>
        public void StartMonitoringForChanges()
        {
            this._configProvider.StartMonitoringForChanges();
            this._configProvider.ConfigChanged += _configProvider_ConfigChanged;
        }

        private void _configProvider_ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Caches are reset before subscribers are told, so a handler that reads config again
            // sees fresh values.
            this.InitializeDictionaries();
            this.ConfigChanged?.Invoke(this, e);
        }

        public HashSet<string> GetConfigKeys()
        {
            // A new set is built on every call, so callers may change it freely.
            HashSet<string> configKeys = new HashSet<string>();

            this._configProvider.AddConfigKeysToSet(configKeys);

            return configKeys;
        }

        public void CheckForServerConfigChanges(Features currentFeatures, Features newFeatures)
        {
            this._configProvider.CheckForServerConfigChanges(currentFeatures, newFeatures);
        }

        public void CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings)
        {
            this._configProvider.CheckForAppConfigChanges(currentSettings, newSettings);
        }

        public int GetConfigVersion()
        {
            return this._configProvider.GetConfigVersion();
        }
    }
}
