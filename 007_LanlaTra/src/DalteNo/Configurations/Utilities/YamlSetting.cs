namespace DalteNo.Configurations.Utilities
{
    /// <summary>
    /// Class to hold yaml keys and values in their normalized state.
    /// </summary>
    public class YamlSetting : ConfigSetting
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="YamlSetting"/> class.
        /// </summary>
        /// <param name="key">The setting key.</param>
        public YamlSetting(string key) : base(key, null)
        {
        }

        /// <summary>
        /// Gets or sets the 0-based line number where this setting is located in the yaml.
        /// </summary>
        /// <remarks>
        /// This is for debugging only.
        /// </remarks>
        public int Line { get; set; }

        /// <summary>
        /// Gets or sets the 0-based column number of the setting key.
        /// </summary>
        /// <remarks>
        /// This is for debugging only.
        /// </remarks>
        public int KeyColumn { get; set; }

        /// <summary>
        /// Gets or sets the 0-based column number of the setting value.
        /// </summary>
        /// <remarks>
        /// This is for debugging only.
        /// </remarks>
        public int ValueColumn { get; set; }
    }
}
