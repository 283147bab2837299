/*
 * Identity translation for the common dialect: each key is yielded exactly once and unchanged, so
 * lookups in this dialect use the unified key itself.
 */
using System.Collections.Generic;

namespace DalteNo.Configurations.Translators
{
    public class CommonConfigTranslator : ITranslator
    {
        public Models.KeyDialect Dialect
        {
            get { return Models.KeyDialect.Common; }
        }

        public IEnumerable<string> TranslateKey(string originalKey)
        {
            yield return originalKey;
        }
    }
}
