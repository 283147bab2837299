/*
 * Carries one lookup: the original key, the type its value should be formatted to, and the
 * translated spellings of that key, which callers pick out by dialect.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalteNo.Configurations.Internals.Models
{
    public class ConfigurationRequest
    {
        public Type RequestedFormat { get; set; }
        public string OriginalKey { get; set; }
        public IList<TranslatedDialect> Translations { get; set; }
        
        public ConfigurationRequest(Type requestedFormat, string originalKey, IList<TranslatedDialect> translations)
        {
            RequestedFormat = requestedFormat;
            OriginalKey = originalKey;
            Translations = translations;
        }

        /// <summary>
        /// Filtering is deferred, so the list is read only when the result is enumerated; a dialect
        /// with no matching translation yields an empty sequence.
        /// </summary>
        public IEnumerable<TranslatedDialect> GetDialect(KeyDialect dialect)
        {
            return Translations.Where(x => x.Dialect == dialect);
        }

        public override string ToString()
        {
            return $"{OriginalKey} ({RequestedFormat})";
        }
    }
}
