/*
 * Builds the attack-detection searcher settings from server-supplied Defend data, fills gaps from
 * local sources, and reads the embedded policy resource. Server rule definitions go in first. For
 * the four ids sql-injection, cmd-injection, reflected-xss and path-traversal, any id still absent
 * is loaded from a config-named manifest resource when the assembly named in config loads, and
 * otherwise from a file path held in the same config key. Bot blocks come from the server when
 * present, and otherwise from line-based text read the same way. The policy resource is decrypted
 * through AesUtil when it begins with the _placeholder marker, using a key returned by a
 * caller-supplied delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using DalteNo.CommonConfig;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using Newtonsoft.Json;
using BotBlockDefinition = DalteNo.TeamServerMessages.Protect.BotBlockDefinition;
using DalteNo.Logs;
using DalteNo.Serialization;

namespace NordaRel
{
	public static class ResourceHelper
	{
		/// <summary>
		/// Prefix on bot lines whose remainder is matched anywhere rather than anchored at the
		/// start.
		/// </summary>
		private const string MOZILLA_SIGNATURE_MARKER = "[mozilla]";

		public static ProtectSearcherSettings GetPatternSeacherSettings(Defend tsDefendSettings, Config config )
		{
			var settings = new ProtectSearcherSettings();

			var keywords = new Dictionary<string, List<KeywordSearcher>>();
			var patterns = new Dictionary<string, List<PatternSearcher>>();


			if(tsDefendSettings?.RuleDefinitions != null)
			{
				foreach (var ruleDef in tsDefendSettings.RuleDefinitions)
				{
					// A repeated name overwrites the earlier entry. A null Keywords or Patterns
					// list is still stored, so that key counts as present and the local fallback
					// below is skipped for it.
					keywords[ruleDef.Name] = ruleDef.Keywords;
					patterns[ruleDef.Name] = ruleDef.Patterns;
				}
			}
            

			Assembly embeddedAssembly = null;
			var loadEmbeddedAssemblyFalg = config.GetStringValue("Telrario.Defend.Rules.EmbeddedAssembly");
			if(!string.IsNullOrEmpty(loadEmbeddedAssemblyFalg))
			{
				try
				{
					// The config value is an assembly name. If loading fails, the error is logged
					// and embeddedAssembly stays null, which sends every lookup below to files
					// instead.
					embeddedAssembly = Assembly.Load(loadEmbeddedAssemblyFalg);
				}
				catch(Exception e)
				{
					Logging.LogError($"Could not load embedded Defend rule assembly {loadEmbeddedAssemblyFalg}: {e}");
				}
			}

			Logging.LogVerbose($"Loading Pattern Searchers. EmbeddedAssembly: {embeddedAssembly}");
			
			// Each config key is read as a resource name inside the embedded assembly or, when
			// there is no such assembly, as a file path. A resource that is missing does not fall
			// back to the file.
			UseLocalPatternsIfMissing("sql-injection", patterns, config, embeddedAssembly, "Telrario.Defend.SqlInjection.Patterns");
			UseLocalPatternsIfMissing("cmd-injection", patterns, config, embeddedAssembly, "Telrario.Defend.Cmdinjection.Patterns");
			UseLocalPatternsIfMissing("reflected-xss", patterns, config, embeddedAssembly, "Telrario.Defend.Xss.Patterns");
            UseLocalPatternsIfMissing("path-traversal", patterns, config, embeddedAssembly, "Telrario.Defend.PathTraversal.Patterns");


            UseLocalKeywordsIfMissing("sql-injection", keywords, config, embeddedAssembly, "Telrario.Defend.SqlInjection.Keywords");
			UseLocalKeywordsIfMissing("cmd-injection", keywords, config, embeddedAssembly, "Telrario.Defend.CmdInjection.Keywords");
			UseLocalKeywordsIfMissing("reflected-xss", keywords, config, embeddedAssembly, "Telrario.Defend.Xss.Keywords");
            UseLocalKeywordsIfMissing("path-traversal", keywords, config, embeddedAssembly, "Telrario.Defend.PathTraversal.Keywords");

			settings.Patterns = patterns;
			settings.Keywords = keywords;

			if (tsDefendSettings?.BotBlocks != null)
			{
				// Any non-null server list wins, even an empty one.
				settings.BadBotBlocks = tsDefendSettings.BotBlocks;
			}
			else	//fallback
			{
				settings.BadBotBlocks = GetBotBlocks(embeddedAssembly, config, "Telrario.Defend.BotBlocking.Patterns");
			}

			

			return settings;
		}


		/// <summary>
		/// Fills in one rule id only when the server sent nothing for it. A local result that is
		/// null or empty leaves the id absent from the dictionary.
		/// </summary>
		private static void UseLocalKeywordsIfMissing(string ruleId, Dictionary<string, List<KeywordSearcher>> keywords, Config config, Assembly embeddedAssembly, string overrideProperty)
		{
			//empty list means there are no patterns for rule, so Defend needs to disable the rule.  "null" means missing defs...same as empty
			if (keywords.ContainsKey(ruleId)) return;		

			if (!keywords.ContainsKey(ruleId))
			{
				List<KeywordSearcher> patternSearchers;
				if (embeddedAssembly != null)
				{
					patternSearchers = GetKeywordSeachersFromAssembly(embeddedAssembly, config, overrideProperty);
				}
				else //fallback
				{
					patternSearchers = GetKeywordSeachersFromFile(config, overrideProperty);
				}

				if (patternSearchers?.Count > 0) keywords[ruleId] = patternSearchers;
			}
		}
		/// <summary>
		/// Same flow as UseLocalKeywordsIfMissing, applied to pattern searchers.
		/// </summary>
		private static void UseLocalPatternsIfMissing(string ruleId, Dictionary<string, List<PatternSearcher>> patterns, Config config, Assembly embeddedAssembly, string overrideProperty)
		{

			//empty list means there are no patterns for rule, so Defend needs to disable the rule.  "null" means missing defs...same as empty
			if (patterns.ContainsKey(ruleId)) return;

			if (!patterns.ContainsKey(ruleId))
			{
				List<PatternSearcher> patternSearchers;
				if (embeddedAssembly != null)
				{
					patternSearchers = GetPatternSearchersFromAssembly(embeddedAssembly, config, overrideProperty);
				}
				else //fallback
				{
					patternSearchers = GetPatternSearchersFromFile(config, overrideProperty);
				}

				if (patternSearchers?.Count > 0) patterns[ruleId] = patternSearchers;
			}
		}

		/// <summary>
		/// Parses one rule per line, skipping blank lines and # comments, and marks every entry
		/// case-sensitive. For example, ^curl gives Bot curl anchored at the start, [mozilla]Foo
		/// gives Foo unanchored, and Bar gives Bar unanchored.
		/// </summary>
		private static List<BotBlockDefinition> GetBotBlocks(Assembly embeddedAssembly, Config config, string overrideProperty)
		{
			var botBlockDefs = new List<BotBlockDefinition>();

			string rules = null;
			if (embeddedAssembly != null)
			{
				rules = GetPatternFromEmbeddedAssembly(embeddedAssembly, config,overrideProperty);
			}
			else //fallback
			{
				rules = GetPropertyFromFile(config, overrideProperty);
			}

			// No text yields an empty list, never null.
			if (string.IsNullOrEmpty(rules)) return botBlockDefs;

			using (var reader = new StringReader(rules))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					// Lines are not trimmed, so an indented # line is kept as a bot entry.
					if (string.IsNullOrEmpty(line) || line.StartsWith("#", StringComparison.Ordinal)) continue;
					if(line.StartsWith(MOZILLA_SIGNATURE_MARKER, StringComparison.Ordinal))
					{
						botBlockDefs.Add(new BotBlockDefinition { Bot = line.Substring(MOZILLA_SIGNATURE_MARKER.Length), IsCaseSensitive = true, IsStartAnchor = false });
					}
					else
					{
						if (line.StartsWith("^", StringComparison.Ordinal)) botBlockDefs.Add(new BotBlockDefinition { Bot = line.Substring(1), IsCaseSensitive = true, IsStartAnchor = true });
						else botBlockDefs.Add(new BotBlockDefinition { Bot = line, IsCaseSensitive = true, IsStartAnchor = false });
					}

				}
			}

			return botBlockDefs;
		}


		private static List<PatternSearcher> GetPatternSearchersFromFile(Config config, string overrideProperty)
		{
			var fileContent = GetPropertyFromFile(config, overrideProperty);
			var searchers = new List<PatternSearcher>();
			if (!string.IsNullOrEmpty(fileContent)) {
				try
				{
					// A JSON error is logged, and the empty list created above is returned.
					searchers = JsonUtil.DeserializeObject<List<PatternSearcher>>(fileContent);
				} catch(Exception e) {
					Logging.LogWarning($"Could not read pattern for override: {overrideProperty}. Error: {e}");
				}
			}
			return searchers;
		}

		private static List<KeywordSearcher> GetKeywordSeachersFromAssembly(Assembly embeddedAssembly, Config config, string overrideProperty)
		{
			var pattern = GetPatternFromEmbeddedAssembly(embeddedAssembly, config, overrideProperty);
			var searchers = new List<KeywordSearcher>();
			if (!string.IsNullOrEmpty(pattern))
			{
				try
				{
					searchers = JsonUtil.DeserializeObject<List<KeywordSearcher>>(pattern);
				}
				catch (Exception)
				{
					// Only the override name is logged here; the exception itself is not included.
					Logging.LogWarning($"Could not read pattern file for override {overrideProperty}");
				}
			}
			return searchers;
		}

		private static List<PatternSearcher> GetPatternSearchersFromAssembly(Assembly embeddedAssembly, Config config, string overrideProperty)
		{
			var pattern = GetPatternFromEmbeddedAssembly(embeddedAssembly, config, overrideProperty);
			var searchers = new List<PatternSearcher>();
			if (!string.IsNullOrEmpty(pattern))
			{
				try
				{
					searchers = JsonUtil.DeserializeObject<List<PatternSearcher>>(pattern);
				}
				catch (Exception e)
				{
					Logging.LogWarning($"Could not read pattern for override: {overrideProperty}. Error: {e}");
				}
			}
			return searchers;
		}

		private static List<KeywordSearcher> GetKeywordSeachersFromFile(Config config, string overrideProperty)
		{
			var fileContent = GetPropertyFromFile(config, overrideProperty);
			var searchers = new List<KeywordSearcher>();
			if (!string.IsNullOrEmpty(fileContent))
			{
				try
				{
					searchers = JsonUtil.DeserializeObject<List<KeywordSearcher>>(fileContent);
				}
				catch (Exception)
				{
					Logging.LogWarning($"Could not read pattern file for override {overrideProperty}");
				}
			}
			return searchers;
		}

		/// <summary>
		/// Treats the config value as a file path. An unset key, an unset value or an unreadable
		/// file all give an empty string.
		/// </summary>
		private static string GetPropertyFromFile(Config config, string overrideProperty)
		{
			string file =  string.Empty;

			if (!string.IsNullOrEmpty(overrideProperty))
			{
				var overrideLocation = config.GetStringValue(overrideProperty);
				if (!string.IsNullOrEmpty(overrideLocation))
				{
					file = GetRaspRuleContentFromFile(overrideLocation);
				}
			}

			return file;
		}

		/// <summary>
		/// Treats the config value as a manifest resource name in embeddedAssembly, which callers
		/// pass only when it is non-null. An unknown name gives an empty string.
		/// </summary>
		private static string GetPatternFromEmbeddedAssembly(Assembly embeddedAssembly, Config config, string overridePropertyName)
		{
			if (!string.IsNullOrEmpty(overridePropertyName))
			{
				var specifiedAssemblyResourceOverride = config.GetStringValue(overridePropertyName);
				if (!string.IsNullOrEmpty(specifiedAssemblyResourceOverride))
				{
					using (var stream = embeddedAssembly.GetManifestResourceStream(specifiedAssemblyResourceOverride))
					{
						if (stream != null)
						{
							using (var reader = new StreamReader(stream))	
							{
								return reader.ReadToEnd();
							}
						}
					}
				}
			}

			return string.Empty;
		}


		/// <summary>
		/// Returns the content of Policy (and rasp patterns)
		/// </summary>
		public static string GetPolicyContent(Func<int, string> getKey)
		{
			// A missing resource reads as empty, fails the marker test and is returned empty.
			var content = GetResourceData("NordaRel.policy.xml");

			//if the property content is encrypted, decrypt it.
			if(content.StartsWith(_placeholder[0], StringComparison.Ordinal))
			{
				content = DecryptPropertyContent(content, getKey);
			}

			return content;
		}


		/// <summary>
		/// Gets rule content from file
		/// </summary>
		private static string GetRaspRuleContentFromFile(string overrideLocation)
		{
			// Errors are logged rather than thrown, so callers see an empty string for a missing
			// or unreadable file.
			if (string.IsNullOrEmpty(overrideLocation)) return string.Empty;

			try
			{
				if (File.Exists(overrideLocation))
				{
					return File.ReadAllText(overrideLocation);
				}
				else
				{
					Logging.LogError("Override location does not exist:{0}",overrideLocation);
				}
			}
			catch (Exception e)
			{
				Logging.LogError("Could not load resource data from overriden property {0}.  Trying resource data. Error: {1}",overrideLocation,e.Message);
			}
			return string.Empty; //fallback
		}


		/// <summary>
		/// returns policy with decrypted content
		/// </summary>
		/// <param name="propertyContent">Encrypted content</param>
		/// <param name="getKey">method to get the key from client</param>
		/// <returns>Policy with decrypted content</returns>
		private static string DecryptPropertyContent(string propertyContent, Func<int, string> getKey)
		{
			var items = propertyContent.Split(_placeholder, StringSplitOptions.RemoveEmptyEntries);//skip [0] which is a placeholder
			var keyRandomizer = int.Parse(items[0]);
			var saltString = items[1];
			var salt = Convert.FromBase64String(saltString);
			var cipherText = items[2];
			// The delegate turns the parsed int into the shared secret that DecryptStringAES uses
			// to derive the AES key.
			var key = getKey.Invoke(keyRandomizer);//delegate has knowledge of client side randomizer pattern, so that we don't have to pass key itself around (they can technically pass anything, but that's on them then)
			return AesUtil.DecryptStringAES(cipherText, key, salt);
		}

		/// <summary>
		/// Gets embedded resource data.
		/// </summary>
		/// <param name="resourceName">Name of the resource.</param>
		private static string GetResourceData(string resourceName)
		{
			// The resource is looked up in the assembly that contains ResourceHelper, and a
			// missing name gives an empty string.
			var thisAssemblyType = typeof(ResourceHelper);
			var assembly = thisAssemblyType.Assembly;
			using (Stream stream = assembly.GetManifestResourceStream(resourceName))
			{
				if (stream != null)
				{
					using (var streamReader = new StreamReader(stream))
					{
						return streamReader.ReadToEnd();
					}
				}
				return string.Empty;
			}
		}


		/// <summary>
		/// Serves both as the prefix tested in GetPolicyContent and as the separator in
		/// DecryptPropertyContent, so changing it changes both.
		/// </summary>
		public static string[] _placeholder = new string[] { "#/+" };
	}
}
