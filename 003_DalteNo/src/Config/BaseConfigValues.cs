namespace DalteNo.Config
{
    /// <summary>
    /// Interface for config sources
    /// </summary>
    public abstract class BaseConfigValues
    {
        /// <summary>
        /// Retrieve a string setting by key name
        /// </summary>
        /// <param name="keyName">key name</param>
        /// <returns>value for the requested setting, return an empty string if the setting is not found</returns>
        public string GetAppSetting(string keyName)
        {
            // A missing or empty setting comes back as an empty string rather than null.
            return this.GetAppSetting(keyName, string.Empty);
        }

        /// <summary>
        /// Retrieve a string setting by key name. If no value found, return default
        /// </summary>
        /// <param name="keyName">key name</param>
        /// <param name="defaultValue">default value to return if the setting is not found or the value is not set</param>
        /// <returns>value for the requested setting, return defaultValue</returns>
        public string GetAppSetting(string keyName, string defaultValue)
        {
            string val = this.GetConfigValue(keyName);
            // An empty value counts the same as a missing key, so a setting explicitly set to
            // empty still gives the default.
            if (string.IsNullOrEmpty(val))
            {
                return defaultValue;
            }

            return val;
        }

        /// <summary>
        /// Retrieve an int setting by key name. If no value found, return default
        /// </summary>
        /// <param name="keyName">key name</param>
        /// <param name="defaultValue">default value to return if the setting is not found or the value is not set</param>
        /// <returns>value for the requested setting, return defaultValue</returns>
        public int GetAppSetting(string keyName, int defaultValue)
        {
            int val = 0;
            bool isSet = false;

            // The default is passed as a string so that a missing key gives text that parses back
            // to the default itself.
            string value = this.GetAppSetting(keyName, defaultValue.ToString());

            if (!string.IsNullOrEmpty(value))
            {
                // An unparsable value such as "abc" or "3.5" leaves isSet false, and the default
                // is returned instead of 0.
                isSet = int.TryParse(value, out val);
            }

            if (!isSet)
            {
                return defaultValue;
            }
            else
            {
                return val;
            }
        }

        /// <summary>
        /// Retrieve a bool setting by key name
        /// </summary>
        /// <param name="keyName">key name</param>
        /// <param name="defaultValue">default value to return if the setting is not found or the value is not set</param>
        /// <returns>value for the requested setting, return defaultValue if not found
        /// </returns>
        public bool GetAppSetting(string keyName, bool defaultValue)
        {
            bool val = false;
            bool isSet = false;

            // bool.ToString gives "True" or "False", and bool.TryParse ignores case, so the
            // default always round-trips.
            string value = this.GetAppSetting(keyName, defaultValue.ToString());
            if (!string.IsNullOrEmpty(value))
            {
                // Only "true" or "false", in any case and with surrounding whitespace, parse; "1"
                // or "yes" fall back to the default.
                isSet = bool.TryParse(value, out val);
            }

            if (!isSet)
            {
                return defaultValue;
            }
            else
            {
                return val;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the value for a key is set
        /// </summary>
        /// <param name="name">key name</param>
        /// <returns>true if there is a non-default value for the key, false otherwise</returns>
        public virtual bool HasValueForSetting(string name)
        {
            // The base class reports every key as set; derived sources override this to tell an
            // explicit value from a default.
            return true;
        }

        #region Methods
        /// <summary>
        /// Compare configuration values
        /// </summary>
        /// <param name="configValues">configuration values to compare against</param>
        /// <returns>comparison object with a list of keys that differ</returns>
        public abstract ConfigComparison Compare(BaseConfigValues configValues);

        /// <summary>
        /// Get a config value by key
        /// </summary>
        /// <returns>The value for the requested key</returns>
        public abstract string GetConfigValue(string keyName);

        /// <summary>
        /// Override a config value by key (if the derived class supports this)
        /// </summary>
        /// <param name="key">key to change</param>
        /// <param name="value">value to set</param>
        public abstract void OverrideConfigValue(string key, string value);
        #endregion Methods
    }
}
