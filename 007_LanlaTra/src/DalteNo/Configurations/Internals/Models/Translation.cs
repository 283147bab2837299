/*
 * Holds an original key together with its spelling in each dialect, and gives both types a
 * readable ToString. Each spelling is passed through SafeStringIntern when its object is built.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations.Utilities;

namespace DalteNo.Configurations.Internals.Models
{
    public class TranslatedDialect
    {
        public KeyDialect Dialect { get; }
        public string Key { get; }

        public TranslatedDialect(KeyDialect dialect, string key)
        {
            Dialect = dialect;
            Key = SafeStringIntern.Intern(key);
        }
        
        public override string ToString()
        {
            return $"{nameof(Key)}: {Key}, {nameof(Dialect)}: {Dialect}";
        }
    }
    
    public class Translation
    {
        public string OriginalKey { get; }
        public IList<TranslatedDialect> TranslatedDialects { get; }

        public Translation(string originalKey, IList<TranslatedDialect> translatedDialects)
        {
            OriginalKey = originalKey;
            TranslatedDialects = translatedDialects;
        }

        public override string ToString()
        {
            // Each entry renders as its key followed by its dialect in parentheses, for example
            // "telrario.a (SystemConfiguration)". The entries are then comma-joined after the
            // original key.
            var translations = TranslatedDialects.Select(dialect => $"{dialect.Key} ({dialect.Dialect})").ToArray();

            return $"Key: {OriginalKey}, Translated: {string.Join(", ", translations)}";
        }
    }
}
