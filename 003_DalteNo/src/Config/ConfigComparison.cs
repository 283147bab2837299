using System.Collections.Generic;

namespace DalteNo.Config
{
    /// <summary>
    /// For holding comparison results for two BaseConfigValues objects
    /// </summary>
    public class ConfigComparison
    {
        /// <summary>
        /// True if the two objects are the same
        /// </summary>
        public bool AreEquivalent { get; set; }

        /// <summary>
        /// Init
        /// </summary>
        public ConfigComparison()
        {
            // Starts with an empty list so callers can add keys without a null check.
            this.ModifiedValueKeys = new List<string>();

            // Starts as equivalent; a compare sets this to false once it finds a difference.
            this.AreEquivalent = true;
        }

        /// <summary>
        /// List of settings that differ
        /// </summary>
        public List<string> ModifiedValueKeys { get; set; }
    }
}
