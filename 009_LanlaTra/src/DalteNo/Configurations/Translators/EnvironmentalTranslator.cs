/*
 * Turns a unified key into environment variable names: always the prefixed, upper-cased form of
 * the key, then the same form of its newer name if the key has moved.
 */
using System.Collections.Generic;

namespace DalteNo.Configurations.Translators
{
    public class EnvironmentalTranslator : ITranslator
    {
        public Models.KeyDialect Dialect
        {
            get { return Models.KeyDialect.Environment; }
        }
        public IEnumerable<string> TranslateKey(string originalKey)
        {
            yield return EnvKeyTranslate(originalKey);
            string newKey;
            // A moved key therefore yields two names, with the original first; a key that has not
            // moved yields one.
            if (CommonConfig.Constants.ChangedKeyMap.HasKeyMoved(originalKey, out newKey))
            {
                yield return EnvKeyTranslate(newKey);
            }
        }

        private static string EnvKeyTranslate(string commonConfigKey)
        {
            // Dots become double underscores and the result is upper-cased, e.g. "api.url" becomes
            // "TELRARIO__API__URL".
            return "TELRARIO__" + commonConfigKey.Replace(".", "__").ToUpperInvariant();
        }
    }
}
