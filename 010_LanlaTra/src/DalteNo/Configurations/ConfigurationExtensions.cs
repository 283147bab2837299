using DalteNo.Configurations;

namespace DalteNo.Configurations
{
    ///<summary>
    /// An extension class to add type value accessor methods
    /// to an IConfiguration instance. Pattern: Decorator.
    ///</summary>
    public static class ConfigurationExtensions
    {
        /// <summary>
        /// Returns the specified bool for this Configuration object.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="name">The bool key.</param>
        /// <returns>The value of the specified bool key.</returns>
        public static bool GetBoolValue(this IConfiguration config, string name)
        {
            // This forwards to GetValue<bool> with no default of its own. A missing or unparsable
            // key behaves however GetValue handles it.
            return config.GetValue<bool>(name);
        }

        /// <summary>
        /// Returns the specified int for this Configuration object.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="name">The int key.</param>
        /// <returns>The value of the specified int key.</returns>
        public static int GetIntValue(this IConfiguration config, string name)
        {
            // The result is a plain int with no range check. Zero or negative values reach the
            // caller unchanged.
            return config.GetValue<int>(name);
        }

        /// <summary>
        /// Returns the specified string for this Configuration object.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="name">The string key.</param>
        /// <returns>The value of the specified string key.</returns>
        public static string GetStringValue(this IConfiguration config, string name)
        {
            // The string is returned as GetValue gives it. This method applies no trimming and
            // substitutes nothing for empty or null.
            return config.GetValue<string>(name);
        }

        /// <summary>
        /// Returns the specified string[] for this Configuration object.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="name">The string[] key.</param>
        /// <returns>The value of the specified string[] key.</returns>
        public static string[] GetStringArrayValue(this IConfiguration config, string name)
        {
            // The whole list comes from one key through GetValue<string[]>. Any splitting or
            // element conversion happens there, not here.
            return config.GetValue<string[]>(name);
        }
    }
}
