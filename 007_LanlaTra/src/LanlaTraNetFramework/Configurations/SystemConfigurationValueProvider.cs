/*
 * Answers configuration lookups from app settings through a SystemConfigurationValueSource, trying
 * translated forms of each key. HandleRequest returns the first hit among the request's Common
 * dialect keys and then its SystemConfiguration dialect keys. PopulateEffectiveConfig records, for
 * each key not yet filled, the first translation the source holds.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using DalteNo.Configurations.Internals;
using DalteNo.Configurations.Internals.Models;
using DalteNo.Configurations.Internals.ValueProviders;
using DalteNo.Configurations.Internals.ValueSources;

namespace LanlaTraNetFramework.Configurations
{
	public class SystemConfigurationValueProvider : ValueProvider
	{
		public override int Order => 20;
		public override string FriendlyName => "netframework-system-configuration";

		private readonly SystemConfigurationValueSource _source;
		private readonly ITranslationBuilder _translationBuilder;

		public SystemConfigurationValueProvider(SystemConfigurationValueSource source, ITranslationBuilder translationBuilder)
			: base(source)
		{
			_source = source;
			_translationBuilder = translationBuilder;
		}

		public override ConfigurationResponse HandleRequest(ConfigurationRequest request)
		{
			// Common-dialect translations are tried before SystemConfiguration ones, so if both
			// name a set value the Common one wins.
			foreach (var translatedDialect in request.GetDialect(KeyDialect.Common).Concat(request.GetDialect(KeyDialect.SystemConfiguration)))
			{
				if (_source.TryGetValue(translatedDialect.Key, out var value))
				{
					return Handled(value, translatedDialect, FriendlyName);
				}
			}

			return NotFound();
		}

		public override void PopulateEffectiveConfig(EffectiveConfigData effectiveConfig, IEnumerable<string> keys)
		{
			foreach (var key in keys)
			{
				// A key already recorded keeps its existing entry, so this provider only fills
				// gaps.
				if (effectiveConfig.EffectiveConfigValues.ContainsKey(key))
				{
					continue;
				}

				var translations = _translationBuilder.Build(key);

				foreach (var translatedDialect in translations.TranslatedDialects)
				{
					if (_source.TryGetValue(translatedDialect.Key, out var resultValue))
					{
						var effectiveConfigValue = new EffectiveConfigValue
						{
							CanonicalName = key,
							Name = translatedDialect.Key,
							Value = resultValue,
							Source = EffectiveConfigSource.AppConfigurationFile
						};
						effectiveConfig.EffectiveConfigValues.Add(key, effectiveConfigValue);
						// Stopping at the first translation found keeps one entry per key, so Add
						// runs at most once for it.
						break;
					}
				}
			}
		}
	}
}
