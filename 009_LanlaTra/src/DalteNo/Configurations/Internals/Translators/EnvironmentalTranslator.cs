/*
 * Turns a key into environment variable names, yielding the current name first and then, only for
 * moved keys, the old one. For example, "api.url" gives "TELRARIO__API__URL" and then
 * "TELRARIO__TELRARIO__URL".
 */
using System.Collections.Generic;

namespace DalteNo.Configurations.Internals.Translators
{
    public class EnvironmentalTranslator : ITranslator
    {
        public Internals.Models.KeyDialect Dialect => Internals.Models.KeyDialect.Environment;

        public IEnumerable<string> TranslateKey(string originalKey)
        {
            yield return GetEnvName(originalKey);

            if (ChangedKeyMap.HasKeyMoved(originalKey, out string result))
            {
                yield return GetEnvName(result);
            }
        }

        /// <summary>
        /// Example: "api.proxy.url" becomes "TELRARIO__API__PROXY__URL". Upper-casing uses the
        /// invariant culture.
        /// </summary>
        private static string GetEnvName(string originalKey) => "TELRARIO__" + originalKey.Replace(".", "__").ToUpperInvariant();
    }
}
