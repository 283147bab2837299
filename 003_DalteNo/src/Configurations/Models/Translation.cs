/*
 * Pairs one dotted configuration key with each key it was translated into, for display.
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
            // Each entry renders as its key followed by its dialect in parentheses, e.g. "api.url
            // (Common)"; an empty list leaves nothing after "Translated: ".
            var translations = TranslatedDialects
                .Select(od => $"{od.Key} ({od.Dialect})")
                .ToArray();

            return $"Key: {OriginalKey}, Translated: {string.Join(", ", translations)}";
        }
    }
}
