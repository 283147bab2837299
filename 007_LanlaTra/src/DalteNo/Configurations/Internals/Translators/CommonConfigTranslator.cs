/*
 * Identity translator for the Common dialect, which yields every key unchanged exactly once.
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
