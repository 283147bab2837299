using System.Collections.Generic;
using DalteNo.Configurations.Internals.Models;

namespace DalteNo.Configurations.Internals.Translators
{
    /// <summary>
    /// Translates provided key to different formats.
    /// </summary>
    public interface ITranslator
    {
        /// <summary>
        /// Common configuration dialect
        /// </summary>
        KeyDialect Dialect { get; }

        /// <summary>
        /// Translates the provided key from common format to the format defined by translator.
        /// </summary>
        /// <param name="originalKey">original key to be translated</param>
        /// <returns>If an original key format matches the translator's preset format,
        /// an IEnumerable containing a single key will be returned (as long as the key represents a valid setting),
        /// otherwise an empty enumerable is returned.</returns>
        IEnumerable<string> TranslateKey(string originalKey);
    }
}
