/*
 * Maps a configuration key to its translations across all translators, caching the result per
 * original key so later calls for that key reuse it.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations.Models;
using DalteNo.Configurations.Translators;

namespace DalteNo.Configurations
{
	public class TranslationBuilder : ITranslationBuilder
	{
		private readonly ICollection<ITranslator> _translators;

		private readonly IConcurrentDictionary<string, Translation> _cache;

		public TranslationBuilder(IList<ITranslator> translators, IDataStructureFactory dataStructureFactory)
		{
			_translators = translators;
			_cache = dataStructureFactory.BuildConcurrentDictionary<string, Translation>();
		}

		public Translation Build(string originalKey)
		{
			return _cache.GetOrAdd(originalKey, key =>
			{
				// A translator may yield several keys or none, and each yielded key is paired with
				// that translator's Dialect.
				var translatedDialects = _translators.SelectMany(t => t.TranslateKey(key), (t, translatedKey) => new TranslatedDialect(t.Dialect, translatedKey));

				return new Translation
				{
					OriginalKey = key,
					TranslatedDialects = translatedDialects.ToList()
				};
			});
		}
	}
}
