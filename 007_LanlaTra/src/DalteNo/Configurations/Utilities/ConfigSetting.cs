namespace DalteNo.Configurations.Utilities
{
    /// <summary>
    /// Class to hold input keys and values in their normalized state.
    /// </summary>
    public class ConfigSetting
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigSetting"/> class.
        /// </summary>
        /// <param name="key">The setting key.</param>
        /// <param name="value">The setting value.</param>
        public ConfigSetting(string key, string value = null)
        {
            // UserKey is not set here and stays null until assigned, so MovedKeyLogger then
            // reports Key instead. Value may stay null when only the key is known.
            Key = key;
            Value = value;
        }

        /// <summary>
        /// Gets or sets the setting key.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Gets or sets the setting value.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Gets or sets the displayed key.
        /// </summary>
        /// <remarks>
        /// i.e.
        /// key: 'agent.logger.path,
        /// userkey: 'telrario.logger.path'.
        /// </remarks>
        public string UserKey { get; set; }
    }
}
