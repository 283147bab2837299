/*
 * Passes each key through unchanged for the common dialect, so every call yields exactly one name,
 * the key itself.
 */
using System.Collections.Generic;

namespace DalteNo.Configurations.Internals.Translators
{
    public class CommonConfigTranslator : ITranslator
    {
        public Internals.Models.KeyDialect Dialect => Internals.Models.KeyDialect.Common;

        public IEnumerable<string> TranslateKey(string originalKey)
        {
            yield return originalKey;
        }
    }
}
