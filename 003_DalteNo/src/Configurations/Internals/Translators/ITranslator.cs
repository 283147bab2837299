using System.Collections.Generic;
using DalteNo.Configurations.Internals.Models;

namespace DalteNo.Configurations.Internals.Translators
{
    /// <summary>
    /// Maps a key written in one KeyDialect to the key spellings tried during lookup.
    /// </summary>
    public interface ITranslator
    {
        /// <summary>
        /// Allows translator to know the dialect of the key to translate.
        /// </summary>
        KeyDialect Dialect { get; }

        /// <summary>
        /// Translates the original key into (possibly) many keys. 
        /// The first result is always assumed to the most likely successful. The other keys are used as a fallback when there is no value for the original.
        /// </summary>
        IEnumerable<string> TranslateKey(string originalKey);
    }
}
