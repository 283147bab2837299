using System;
using System.Collections.Generic;
using DalteNo.CommonConfig.Serialization;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;

namespace DalteNo.CommonConfig.Providers
{
    /// <summary>
    /// <para>Provides access to Telrario configurations.  Provides config value caching when you
    /// want to reference a lot of config values.  Helps to simplify attaching config changed handlers,
    /// since you only need to reference this instance without keeping track of any other singletons, etc.</para>
    ///
    /// <para>Primarily exists to encapsulate getting TypeSafe config values from different sources, with a fallback to
    /// MergedDefaults if not found in the config value source.</para>
    /// </summary>
    public class CachingConfigProvider
    {
        /// <summary>
        /// Shared by the string-array split; only commas separate list items.
        /// </summary>
        private static readonly char[] COMMA_DELIMITER = new[] {','};
        private readonly IDataStructureFactory mDataStructureFactory;
        private readonly IConfigProvider mConfigProvider;

        /// <summary>
        /// It is mandatory that MergedDefaultsConfigProvider and the particular dataStructureFactory passed in are not designed to be thread-safe.
        /// CachingConfigProvider does not make use of PessimisticSerialConfigProvider because it doesn't need to.  We are relying on a strong concept of
        /// "Eventually Write Once(or few times) And Read Everything" to ensure no concurrency issues.  It doesn't hurt to note that if some weird race
        /// results in the same value being cached twice, it means two different threads both did very nearly the same amount of work.
        /// </summary>
        /// <param name="dataStructureFactory">MUST NOT BE NULL.  Handles constructing the relevant data structures, e.g. for standard use, or testing concurrency with repeatable randomness.</param>
        /// <param name="configProvider">MUST NOT BE NULL.  This class does nothing but add caching around the methods of this class, so there is no point in allowing it to be null </param>
        public CachingConfigProvider(IDataStructureFactory dataStructureFactory, IConfigProvider configProvider)
        {
            mConfigProvider = configProvider;
            mDataStructureFactory = dataStructureFactory;
            // Builds the caches; the factory and provider must already be assigned because Reset
            // calls the factory.
            Reset();
        }

        private void Reset()
        {
            mConfigBoolCache = mDataStructureFactory.BuildConcurrentDictionary<string, bool>();
            mConfigIntCache = mDataStructureFactory.BuildConcurrentDictionary<string, int>();
            mConfigStringCache = mDataStructureFactory.BuildConcurrentDictionary<string, string>();
            mConfigStringArrayCache = mDataStructureFactory.BuildConcurrentDictionary<string, string[]>();
        }

        private EventHandler<ConfigValuesChangedEventArgs> mConfigChangedHandlers;
        public event EventHandler<ConfigValuesChangedEventArgs> ConfigChanged
        {
            add { mConfigChangedHandlers += value; }
            remove { mConfigChangedHandlers -= value; }
        }

        private IConcurrentDictionary<string, bool> mConfigBoolCache;
        private IConcurrentDictionary<string, int> mConfigIntCache;
        private IConcurrentDictionary<string, string> mConfigStringCache;
        private IConcurrentDictionary<string, string[]> mConfigStringArrayCache;


        /// <summary>
        /// <para>Optionally takes a pair, either applicationSettings or server features, which are associated with TeamServer created overrides for keys.</para>
        /// <para>null features and null applicationSettings returns results you might expect for a config value using only config files, without any TeamServer or app settings overrides.</para>
        /// <para>non-null featurs and null applicationSettings results in only server config overrides being considered for matchign requestedFeatures.</para>
        /// <para>null features and non-null applicationSettings results in only application settings overrides being considered.</para>
        /// <para>Non-null features and non-null applicationSettings results in only application settings being considered.</para>
        /// <para>It is recommended you never pass in both, but you can think of it that the presence of applicationSettings shadows all server config overrides.</para>
        /// <para>Note that if you pass in application settings, the cached value is not affected, and no cache lookup or storage
        /// happens.  This is to avoid a complicated caching data structure.  Fortunately, ConfigGroup queries only have a few items
        /// they ask for at once, from TS and App both, and then use a different request for normal config and app check answers.</para>
        /// </summary>
        /// <param name="name">MUST NOT BE NULL.  MUST NOT BE EMPTY.  The name of the key.  Note that while an empty value
        /// is a valid setting for an array type, they are still equivalent as string, and Boolean and Int fall back to the defaults</param>
        /// <param name="features">OPTIONAL Teamserver app features to use in resolving config</param>
        /// <param name="appSettings">OPTIONAL app local application settings to use in resolving config</param>
        /// <returns>The string value for the key.  Never null.</returns>
        public string GetStringValue(string name, Features features, AppCreationSettings appSettings)
        {
            // Caching applies only to the plain config value; any override argument bypasses both
            // lookup and storage.
            bool workWasDone = features == null && appSettings == null;
            string result = null;
            if (workWasDone)
            {
                // Cache hit returns early, so the api.url check and the null fallback below run
                // only once per key until the next Reset.
                if (mConfigStringCache.TryGetValue(name, out result))
                {
                    return result;
                }
            }
            object value;
            if (mConfigProvider.GetValue(name, out value, features, appSettings))
            {
                if (value == null)
                {
                    // A key present with a null value reads as empty, the same as an absent key
                    // after the fallback below.
                    result = string.Empty;
                }
                else
                {
                    string[] possibleArrayValue = value as string[];
                    if (possibleArrayValue != null )
                    {
                        // A list value becomes a comma-joined string, e.g. {"a","b"} gives "a,b",
                        // matching how GetStringArrayValue splits strings.
                        result = String.Join(",", possibleArrayValue);
                    }
                    else
                    {
                        result = value.ToString();
                    }
                }
            }
            else
            {
                Logging.LogDebug(() => "CachingConfigProvider.GetStringValue internal IConfigProvider did not have value for key:'"+name+"'.");
            }

            //This is a completely sanity weirdness check, because if the Telrario API URL is wrong, no service call will ever resolve correctly.
            //If we show up without a valid URL, our only chance to do anything useful is switch at runtime to the Official API URL.
            if (name == "api.url")
            {
                // Check if url valid, else use fallback
                if (!Uri.IsWellFormedUriString(result, UriKind.Absolute))
                {
                    // Checked before the null fallback below, so a missing api.url (null result)
                    // is also not well formed and ends up as the default address, never as an
                    // empty string.
                    Logging.LogWarning("Invalid URL specified via config:'" + result + "'. Falling back to default: https://app.teamserver.example");
                    result = "https://app.teamserver.example";
                }
                else
                {
                    // Trim any request path from URL
                    Uri uri = new Uri(result);
                    if (uri.AbsolutePath.Length > 1)
                    {
                        // Trim the path
                        result = uri.AbsoluteUri.Substring(0, uri.AbsoluteUri.Length - uri.AbsolutePath.Length);
                    }
                }
            }

            // Check for null result
            if (result == null)
            {
                // Keeps the "never null" return promise for absent keys and for values whose
                // ToString gave null.
                result = string.Empty;
            }
            if (workWasDone)
            {
                // Reached only when neither features nor appSettings was given, so override
                // results never enter the shared cache; the update delegate keeps the value cached first
                // if two threads raced.
                mConfigStringCache.AddOrUpdate(name, result, (key, existingValue) => existingValue);
            }
            return result;
        }

        /// <summary>
        /// <para>Optionally takes a pair, either applicationSettings or server features, which are associated with TeamServer created overrides for keys.</para>
        /// <para>null features and null applicationSettings returns results you might expect for a config value using only config files, without any TeamServer or app settings overrides.</para>
        /// <para>non-null featurs and null applicationSettings results in only server config overrides being considered for matchign requestedFeatures.</para>
        /// <para>null features and non-null applicationSettings results in only application settings overrides being considered.</para>
        /// <para>Non-null features and non-null applicationSettings results in only application settings being considered.</para>
        /// <para>It is recommended you never pass in both, but you can think of it that the presence of applicationSettings shadows all server config overrides.</para>
        /// <para>Note that if you pass in application settings, the cached value is not affected, and no cache lookup or storage
        /// happens.  This is to avoid a complicated caching data structure.  Fortunately, ConfigGroup queries only have a few items
        /// they ask for at once, from TS and App both, and then use a different request for normal config and app check answers.</para>
        /// </summary>
        /// <param name="name">MUST NOT BE NULL.  MUST NOT BE EMPTY.  The name of the key.  Note that while an empty value
        /// is a valid setting for an array type, they are still equivalent as string, and Boolean and Int fall back to the defaults</param>
        /// <param name="features">OPTIONAL Teamserver app features to use in resolving config</param>
        /// <param name="appSettings">OPTIONAL app local application settings to use in resolving config</param>
        /// <returns>The list value for the key, or null if no value is set.</returns>
        public string[] GetStringArrayValue(string name, Features features, AppCreationSettings appSettings)
        {
            bool workWasDone = features == null && appSettings == null;
            string[] result = null;
            if (workWasDone)
            {
                // A cached null is a real hit: a key with no value is stored as null and returned
                // without asking the provider again.
                if (mConfigStringArrayCache.TryGetValue(name, out result))
                {
                    return result;
                }
            }

            object value;
            if (mConfigProvider.GetValue(name, out value, features, appSettings))
            {
                string[] array = value as string[];
                if (array != null) {
                    // The array from the provider is returned and cached by reference, so callers
                    // share the same instance.
                    result = array;
                } else {
                    string stringValue = value as string;
                    if (!string.IsNullOrEmpty(stringValue))
                    {
                        // Empty pieces are dropped before trimming, so " a, ,b" gives {"a", "",
                        // "b"}: the blank middle piece survives as an empty string after Trim.
                        result = stringValue.Split(COMMA_DELIMITER, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < result.Length; i++)
                        {
                            result[i] = result[i].Trim();
                        }
                    }
                }
            }
            else
            {
                Logging.LogDebug(() => "CachingConfigProvider.GetStringArrayValue internal IConfigProvider did not have value for key:'" + name + "'");
            }
            if (workWasDone)
            {
                // Null results are cached too; a key with no value stays null until Reset clears
                // the cache.
                mConfigStringArrayCache.AddOrUpdate(name, result, (key, existingValue) => existingValue);
            }
            return result;
        }

        public void UpdateConfig(SerializableDictionary<string, string> values)
        {
            mConfigProvider.UpdateConfig(values);
        }

        /// <summary>
        /// <para>Optionally takes a pair, either applicationSettings or server features, which are associated with TeamServer created overrides for keys.</para>
        /// <para>null features and null applicationSettings returns results you might expect for a config value using only config files, without any TeamServer or app settings overrides.</para>
        /// <para>non-null featurs and null applicationSettings results in only server config overrides being considered for matchign requestedFeatures.</para>
        /// <para>null features and non-null applicationSettings results in only application settings overrides being considered.</para>
        /// <para>Non-null features and non-null applicationSettings results in only application settings being considered.</para>
        /// <para>It is recommended you never pass in both, but you can think of it that the presence of applicationSettings shadows all server config overrides.</para>
        /// <para>Note that if you pass in application settings, the cached value is not affected, and no cache lookup or storage
        /// happens.  This is to avoid a complicated caching data structure.  Fortunately, ConfigGroup queries only have a few items
        /// they ask for at once, from TS and App both, and then use a different request for normal config and app check answers.</para>
        /// </summary>
        /// <param name="name">MUST NOT BE NULL.  MUST NOT BE EMPTY.  VERY IMPORTANT.  Numeric VALUES ARE REQUIRED TO BE IN String.Format('N') wiht '_'!</param>
        /// <param name="features">OPTIONAL  Teamserver app features to use in resolving config</param>
        /// <param name="appSettings">OPTIONAL app local application settings to use in resolving config</param>
        /// <returns>The int of the key, never errors, default value is 0</returns>
        public int GetIntValue(string name, Features features , AppCreationSettings appSettings)
        {
            bool workWasDone = features == null && appSettings == null;
            // 0 is the result for a missing key, a failed parse, and an unconvertible type alike.
            int result = 0;
            if (workWasDone)
            {
                if (mConfigIntCache.TryGetValue(name, out result))
                {
                    return result;
                }
            }
            object value;
            if (mConfigProvider.GetValue(name, out value, features, appSettings))
            {
                try
                {
                    string theValue = value as string;
                    if (theValue != null)
                    {
                        // Underscores are removed before parsing, so "1_000_000" parses as
                        // 1000000.
                        theValue = theValue.Replace("_", "");
                        result = int.Parse(theValue);
                    }
                    else
                    {
                        // IConfigProvider could return any number type.
                        result = Convert.ToInt32(value);
                    }
                }
                catch //yeah, yeah, we're using exceptions as cpu-wasting control flow
                {
                    // Any parse or cast failure (bad text, overflow past int range, wrong boxed
                    // type) leaves result at 0, and that 0 is still cached.
                    Logging.LogWarning("CachingConfigProvider internal IConfigProvider had invalid int value for key:'{0}'", name);
                }
            }
            else
            {
                Logging.LogDebug(() => "CachingConfigProvider.GetIntValue internal IConfigProvider did not have value for key:'" + name + "'");
            }
            if (workWasDone)
            {
                mConfigIntCache.AddOrUpdate(name, result, (key, existingValue) => existingValue);
            }
            return result;
        }

        /// <summary>
        /// <para>Optionally takes a pair, either applicationSettings or server features, which are associated with TeamServer created overrides for keys.</para>
        /// <para>null features and null applicationSettings returns results you might expect for a config value using only config files, without any TeamServer or app settings overrides.</para>
        /// <para>non-null featurs and null applicationSettings results in only server config overrides being considered for matchign requestedFeatures.</para>
        /// <para>null features and non-null applicationSettings results in only application settings overrides being considered.</para>
        /// <para>Non-null features and non-null applicationSettings results in only application settings being considered.</para>
        /// <para>It is recommended you never pass in both, but you can think of it that the presence of applicationSettings shadows all server config overrides.</para>
        /// <para>Note that if you pass in application settings, the cached value is not affected, and no cache lookup or storage
        /// happens.  This is to avoid a complicated caching data structure.  Fortunately, ConfigGroup queries only have a few items
        /// they ask for at once, from TS and App both, and then use a different request for normal config and app check answers.</para>
        /// </summary>
        /// <param name="name">MUST NOT BE NULL.  MUST NOT BE EMPTY.  Requirement to follow common config name fomart:
        /// <para>A. all lower case</para>
        /// <para>B. common internal word seperator is ".", e.g. "enable.methods.blacklist".  Only use "." not "_" not "-".</para>
        /// <para>C. Lowes level continuling seperator is "_", e.g. "enable.methods.blacklist" and "enable.methods.blacklist_loaded_agent_content_path"</para>
        /// <para>D. ALWAYS LOWER CAMEL CASE THE WORDS:  enable.openFeature.methodBlacklist_loadedAgentContentPath</para>
        /// <para>E. DO NOT ABBREVIATE: "c" doesn't stand for "can", "w" doesn't stand for "with", etc.</para>
        /// </param>
        /// <returns>The boolean of the key, never errors, default value is false</returns>
        public bool GetBoolValue(string name, Features features, AppCreationSettings appSettings)
        {
            bool workWasDone = features == null && appSettings == null;
            bool result = false;
            if (workWasDone)
            {
                if (mConfigBoolCache.TryGetValue(name, out result))
                {
                    return result;
                }
            }
            object value;
            if (mConfigProvider.GetValue(name, out value, features, appSettings))
            {
                try
                {
                    string theValue = value as string;
                    if (theValue != null)
                    {
                        // bool.Parse accepts "true"/"false" in any case with surrounding
                        // whitespace; anything else throws and the result stays false.
                        result = bool.Parse(theValue);
                    }
                    else
                    {
                        // IConfigProvider could return bools as string OR bool
                        result = (bool)value;
                    }
                }
                catch //using exceptions to control flow, another fraction of a cpu cycle wasted, ugh.
                {
                    // The false from a failed parse is still cached below, so a bad value is not
                    // re-read until Reset.
                    Logging.LogWarning("CachingConfigProvider internal IConfigProvider had invalid bool value for key:'{0}'", name);
                }
            }
            else
            {
                Logging.LogDebug(() => "CachingConfigProvider.GetBoolValue internal IConfigProvider did not have value for key:'" + name + "'");
            }
            if (workWasDone)
            {
                mConfigBoolCache.AddOrUpdate(name, result, (key, existingValue) => existingValue);
            }
            return result;
        }

        /// <summary>
        /// Starts monitoring out of process config resources, and notifies all interested handlers when they change.
        /// </summary>
        public void StartMonitoringForChanges()
        {
            // Monitoring starts before this instance subscribes, so a change raised in between
            // would not reset the cache or reach listeners here.
            mConfigProvider.StartMonitoringForChanges();
            mConfigProvider.ConfigChanged += RedeliverChangesAndResetCache;
        }

        private void RedeliverChangesAndResetCache(object sender, ConfigValuesChangedEventArgs args)
        {
            // The caches are swapped for new empty ones before listeners run, so handlers reading
            // config see fresh values instead of stale cached ones.
            Reset();
            // Copied to a local so a handler removed on another thread between the null check and
            // the call cannot cause a null invocation.
            EventHandler<ConfigValuesChangedEventArgs> handler = mConfigChangedHandlers;
            handler?.Invoke(this, args);
        }

        /// <summary>
        /// Gets the config keys for current provider
        /// </summary>
        /// <returns>HashSet of keys</returns>
        public HashSet<string> GetConfigKeys()
        {
            var newHashSet = new HashSet<string>();
            // Each call returns a new set, so callers can change it without touching provider
            // state.
            mConfigProvider.AddConfigKeysToSet(newHashSet);
            return newHashSet;
        }
        public void CheckForServerConfigChanges(Features currentFeatures, Features newFeatures)
        {
            mConfigProvider.CheckForServerConfigChanges(currentFeatures, newFeatures);
        }

        public void CheckForAppConfigChanges(AppCreationSettings currentSettings, AppCreationSettings newSettings)
        {
            mConfigProvider.CheckForAppConfigChanges(currentSettings, newSettings);
        }

        public int GetConfigVersion()
        {
            return mConfigProvider.GetConfigVersion();
        }
    }
}
