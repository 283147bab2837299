using DalteNo.Configurations.Internals.Models;

namespace DalteNo.Configurations.Internals.Translators
{
    /// <summary>
    /// Each translator serves exactly one dialect, named by Dialect.
    /// </summary>
    public interface ITranslator
    {
        KeyDialect Dialect { get; }

        /// <summary>
        /// Translate key to all dialects supported by this.
        ///
        /// If there are multiple translations available, they are returned in an order from greatest to least.
        /// </summary>
        /// <returns>Translated names from greatest to least precedence.</returns>
        System.Collections.Generic.IEnumerable<string> TranslateKey(string originalKey);
    }
}
