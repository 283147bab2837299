/*
 * Holds the outcome of one configuration lookup, with the raw value and the key translation and
 * dialect that produced it.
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
            // Value and Dialect are left out of this text.
            return $"{nameof(Handled)}: {Handled}, {nameof(Handler)}: {Handler}, {nameof(SourceTranslation)}: {SourceTranslation}";
        }
    }
}
