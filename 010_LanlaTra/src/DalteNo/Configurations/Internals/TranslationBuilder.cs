/*
 * Turns a setting key into its spelling in every dialect by asking each translator for its
 * translations and tagging each result with that translator's dialect. Results are cached per key,
 * so later calls for the same key return the stored Translation.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.Translators;

namespace DalteNo.Configurations.Internals
{
    public class TranslationBuilder : ITranslationBuilder
    {
        private readonly IReadOnlyCollection<ITranslator> _translators;
        private readonly ConcurrentDictionary<string, Translation> _translationCache =
            new ConcurrentDictionary<string, Translation>();

        public TranslationBuilder(IEnumerable<ITranslator> translators)
        {
            // The translators are copied into a list once, so later changes to the passed sequence
            // do not affect the translations.
            _translators = translators.ToList();
        }

        public Translation Build(string originalKey)
        {
            // GetOrAdd may call BuildImpl more than once for a key under concurrent first calls,
            // but only one result is kept and returned.
            return _translationCache.GetOrAdd(originalKey, BuildImpl);
        }

        private Translation BuildImpl(string originalKey)
        {
            // A translator may give zero or several translations; each becomes its own
            // TranslatedDialect.
            var translations = _translators
                .SelectMany(translator => translator.TranslateKey(originalKey),
                            (translator, translation) =>
                                new TranslatedDialect(translator.Dialect, translation));

            // ToList runs the query now, so the cached Translation holds fixed results.
            return new Translation(originalKey, translations.ToList());
        }
    }
}
