/*
 * Holds one configuration lookup: the unified key, the type its value should take, its translated
 * names per dialect, and feature and app-creation settings carried with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.TeamServerMessages;

namespace DalteNo.Configurations.Models
{
    public class ConfigurationRequest
    {
        public Type RequestedFormat { get; set; }
        public string OriginalKey { get; set; }
        public IList<TranslatedDialect> Translations { get; set; }
        public Features Features { get; set; }
        public DalteNo.TeamServerMessages.AppCreationSettings AppCreationSettings { get; set; }

        public IEnumerable<TranslatedDialect> GetDialect(KeyDialect dialect)
        {
            // Filtering is deferred, so later changes to Translations show up when the result is
            // enumerated; a null list gives an empty sequence, not null.
            IEnumerable<TranslatedDialect> result = Translations?.Where(td => 
                td.Dialect == dialect)
                ?? Enumerable.Empty<TranslatedDialect>();
            return result;
        }

        public override string ToString()
        {
            return $"{OriginalKey} ({RequestedFormat})";
        }
    }
}
