/*
 * Covers the Common dialect, where keys are used as they are: TranslateKey yields exactly one
 * name, the original key, unchanged.
 */
using System.Collections.Generic;
using DalteNo.Configurations.Internals.Models;

namespace DalteNo.Configurations.Internals.Translators
{
    public class CommonConfigTranslator : ITranslator
    {
        public KeyDialect Dialect => KeyDialect.Common;

        public IEnumerable<string> TranslateKey(string originalKey)
        {
            yield return originalKey;
        }
    }
}
