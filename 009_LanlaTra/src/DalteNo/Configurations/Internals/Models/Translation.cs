using System.Collections.Generic;
using System.Linq;

namespace DalteNo.Configurations.Internals.Models
{
    /// <summary>
    /// A key together with its spellings in other dialects. It keeps the key as originally spelled
    /// in OriginalKey.
    /// </summary>
    public class Translation
    {
        private string originalKey;
        private IList<TranslatedDialect> translatedDialects;

        /// <summary>
        /// Configuration key as it was spelled originally
        /// </summary>
        public string OriginalKey
        {
            get { return this.originalKey; }
            set { this.originalKey = value; }
        }

        /// <summary>
        /// The key, translated into possible keys of other Dialects
        /// </summary>
        public IList<TranslatedDialect> TranslatedDialects
        {
            get { return this.translatedDialects; }
            set { this.translatedDialects = value; }
        }

        /// <summary>
        /// TranslatedDialects must be set before calling, because a null list makes Select throw
        /// ArgumentNullException.
        /// </summary>
        public override string ToString()
        {
            // Each entry prints as "Key (Dialect)", for example "TeamServerUrl
            // (LegacySystemConfiguration)".
            var keys = TranslatedDialects.Select(pi => $"{pi.Key} ({pi.Dialect})").ToArray();
            return $"Key: {OriginalKey}, Translated: {string.Join(", ", keys)}";
        }
    }
}
