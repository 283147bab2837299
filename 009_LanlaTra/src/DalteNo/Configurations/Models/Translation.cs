/*
 * Maps one original key to its translated dialect forms for display.
 */
using System.Collections.Generic;
using System.Linq;

namespace DalteNo.Configurations.Models
{
    public class Translation
    {
        public string OriginalKey { get; set; }
        public IList<TranslatedDialect> TranslatedDialects { get; set; }

        public override string ToString()
        {
            // Each entry becomes "key (dialect)", joined by commas; a null TranslatedDialects
            // makes Select throw.
            var mappedKeys = TranslatedDialects.Select(mk => $"{mk.Key} ({mk.Dialect})").ToArray();

            return $"Key: {OriginalKey}, Translated: {string.Join(", ", mappedKeys)}";
        }
    }
}
