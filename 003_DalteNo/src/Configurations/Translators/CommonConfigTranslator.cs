using System.Collections.Generic;
using DalteNo.Configurations.Models;

namespace DalteNo.Configurations.Translators
{
    /// <summary>
    /// Handles config keys that exist in config.common.yaml
    /// </summary>
    public class CommonConfigTranslator : ITranslator
    {
        public KeyDialect Dialect => KeyDialect.Common;

        public IEnumerable<string> TranslateKey(string originalKey)
        {
            // Common keys already use the dotted notation, so the key passes through unchanged as
            // the only candidate.
            yield return originalKey;
        }
    }
}
