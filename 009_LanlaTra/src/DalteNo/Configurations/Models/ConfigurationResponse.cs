/*
 * Holds one provider's answer to a configuration lookup: whether it was handled, the value, the
 * handling type, the source translation and optional dialect; ToString omits Value and Dialect.
 */
using System;
using DalteNo.Configurations.ValueProviders;

namespace DalteNo.Configurations.Models
{
    public class ConfigurationResponse
    {
        public bool Handled { get; set; }
        public string Value { get; set; }
        public Type Handler { get; set; }
        public string SourceTranslation { get; set; }
        public KeyDialect? Dialect { get; set; }
        
        public override string ToString()
        {
            return $"{nameof(Handled)}: {Handled}, {nameof(Handler)}: {Handler}, {nameof(SourceTranslation)}: {SourceTranslation}";
        }
    }
}
