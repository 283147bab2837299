namespace DalteNo.Configurations.Utilities
{
	/// <summary>
	/// One key/value pair from a config source, keeping the user's own spelling beside the
	/// normalized key for error messages.
	/// </summary>
	public class ConfigSetting
	{
		/// <summary>
		/// The normalized key name. Hierarchical keys use a '.' separator.
		/// Example 'api.agent_logs.enable'.
		/// </summary>
		public string Key { get; set; }
		/// <summary>
		/// Holds the 'raw' value, for each dialect this will vary.
		/// For environment, it is always a string.
		/// For YAML, the value will be typed since YAML types are unambiguous.
		/// For .config, the value will be whatever the type="" attribute specified.
		/// </summary>
		public string Value { get; set; }

		// Variables below this point are for great error handling and show your config was wrong.
		// When some values are cast into the "Key" format, some of it is normalization that hides
		// what the user has actually written. In cases of an error, we want to show the user what the
		// key they wrote was vs always showing the normalized key (which is wrong!).

		/// <summary>
		/// The user's key, un-normalized-for-error-purposes.
		/// This value is optional, in which case, assume Key is correct.
		/// </summary>
		public string UserKey { get; set; }

		/// <summary>
		/// UserKey starts null; callers such as MovedKeyLogger fall back to Key when it is null.
		/// </summary>
		public ConfigSetting(string key, string value = null)
		{
			Key = key;
			Value = value;
		}
	}
}
