namespace DalteNo.Protect.Resources
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using DalteNo.Configurations;
    using DalteNo.Logs;
    using DalteNo.Serialization;
    using DalteNo.TeamServerMessages.Protect;

    /// <summary>
    /// Loads the keywords data for the agent to use.
    /// </summary>
    public class KeywordLoader
    {
        /// <summary>
        /// One shared empty list is returned for every rule whose source is missing, empty or
        /// unreadable.
        /// </summary>
        private static readonly List<KeywordSearcher> _emptyList = new List<KeywordSearcher>();
        private readonly IResourceLoader _resourceLoader;
        private readonly string _language;

        /// <summary>
        /// Constructs a KeywordLoader with the provided resource loader strategy.
        /// </summary>
        /// <param name="resourceLoader"></param>
        /// <param name="language">The language to load.</param>
        public KeywordLoader(IResourceLoader resourceLoader, string language)
        {
            _resourceLoader = resourceLoader;
            _language = language;
        }

        /// <summary>
        /// Attemps to load the keywords on the local filepath provided.
        /// </summary>
        /// <param name="localFilepath">The filepath to find the keyword setups in.</param>
        /// <returns>A populated list of rule patterns.</returns>
        public Dictionary<string, List<KeywordSearcher>> LoadFromLocalFilePath(string localFilepath)
        {
            var patterns = new Dictionary<string, List<KeywordSearcher>>();

            // Every rule id is always present as a key in the result. A rule whose file is missing
            // or unreadable maps to an empty list, and this does not stop the other rules from
            // loading. Each rule reads "<folder>\<rule id>\keywords.json".
            SetKeywordsForRule("sql-injection", patterns, GetKeywordsFromPath(localFilepath, "sql-injection"));
            SetKeywordsForRule("cmd-injection", patterns, GetKeywordsFromPath(localFilepath, "cmd-injection"));
            SetKeywordsForRule("reflected-xss", patterns, GetKeywordsFromPath(localFilepath, "reflected-xss"));
            SetKeywordsForRule("path-traversal", patterns, GetKeywordsFromPath(localFilepath, "path-traversal"));
            SetKeywordsForRule("unsafe-file-upload", patterns, GetKeywordsFromPath(localFilepath, "unsafe-file-upload"));

            return patterns;
        }

        /// <summary>
        /// Read the data in as patterns from the provided embedded assembly.
        /// </summary>
        /// <param name="config">The configuration to read from.</param>
        /// <param name="assemblyWithResources">The assembly with embedded resources.</param>
        /// <returns>A populated list of rule patterns.</returns>
        public Dictionary<string, List<KeywordSearcher>> LoadFromEmbeddedAssembly(IConfiguration config, Assembly assemblyWithResources)
        {
            var patterns = new Dictionary<string, List<KeywordSearcher>>();

            // Each rule takes its embedded resource name from its own setting. A missing setting
            // leaves only that rule empty and still produces a key for it.
            SetKeywordsForRule("sql-injection", patterns, GetKeywordsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_sqlinjection_keywordsoverride"));
            SetKeywordsForRule("cmd-injection", patterns, GetKeywordsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_cmdinjection_keywordsoverride"));
            SetKeywordsForRule("reflected-xss", patterns, GetKeywordsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_xss_keywordsoverride"));
            SetKeywordsForRule("path-traversal", patterns, GetKeywordsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_pathtraversal_keywordsoverride"));
            SetKeywordsForRule("unsafe-file-upload", patterns, GetKeywordsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_unsafefileupload_keywordsoverride"));

            return patterns;
        }

        /// <summary>
        /// Sets the keywords to use for the given rule.
        /// </summary>
        /// <param name="ruleId">The id of the rule to set.</param>
        /// <param name="patterns">The dictionary of patterns to set the rule's patterns into.</param>
        /// <param name="rulePatterns">The keyword patterns to use for the rule.</param>
        private void SetKeywordsForRule(string ruleId, Dictionary<string, List<KeywordSearcher>> patterns, List<KeywordSearcher> rulePatterns)
        {
            // Filtering happens before the list is stored, so both the dictionary and the logged
            // count hold only keywords that apply to this agent's language.
            rulePatterns = FilterKeywordsForLanguage(rulePatterns);
            // Assigning through the indexer replaces any earlier list for the same rule id instead
            // of throwing.
            patterns[ruleId] = rulePatterns;

            Logging.LogDebug(() => $"Loaded {rulePatterns.Count} local patterns for '{ruleId}'.");
        }

        /// <summary>
        /// Gets the keyword settings from the provided filepath for the given rule.
        /// </summary>
        /// <param name="basePath">The base path of the rules keywords.json folder.</param>
        /// <param name="ruleId">The id of the rule.</param>
        /// <returns>The list of keywords to search for for the rule.</returns>
        private List<KeywordSearcher> GetKeywordsFromPath(string basePath, string ruleId)
        {
            var rawString = string.Empty;
            // For example, basePath "C:\agent" with rule "sql-injection" gives
            // "C:\agent\sql-injection\keywords.json".
            var path = Path.Combine(basePath, ruleId, "keywords.json");
            rawString = _resourceLoader.Load(path, null);

            if (string.IsNullOrEmpty(rawString))
            {
                Logging.LogWarning(() => "No keywords data loaded for " + path);
                return _emptyList;
            }

            try
            {
                // Deserialization errors are caught below and become an empty list with a warning,
                // so one bad file affects only its own rule.
                return JsonUtil.DeserializeObject<List<KeywordSearcher>>(rawString);
            }
            catch (Exception ex)
            {
                Logging.LogWarning(() => $"Could not read local keyword content for {ruleId} from {path}. Error: {ex}");
            }

            return _emptyList;
        }

        /// <summary>
        /// Gets the patterns to use for detecting the rule information correctly for the given rule.
        /// </summary>
        /// <param name="config">The configuration to get overrides from.</param>
        /// <param name="embeddedAssembly">The assembly to get embedded patterns from if available.</param>
        /// <param name="overrideProperty">The configuration property to look for overrides in.</param>
        /// <returns>The patterns relating to the keywords that apply to the rule.</returns>
        private List<KeywordSearcher> GetKeywordsFromAssembly(IConfiguration config, Assembly embeddedAssembly, string overrideProperty)
        {
            // Check for override
            var raw = config.GetStringValue(overrideProperty);
            if (string.IsNullOrEmpty(raw))
            {
                Logging.LogWarning(() => $"No resource path specified in '{overrideProperty}' for {embeddedAssembly.GetName()}");
                return _emptyList;
            }

            // Because an assembly is passed here, the setting value is used as a manifest resource
            // name rather than as a file path.
            var rawString = _resourceLoader.Load(raw, embeddedAssembly);
            if (string.IsNullOrEmpty(rawString))
            {
                Logging.LogWarning(() => $"No data found in '{overrideProperty}' for {embeddedAssembly.GetName()}");
                return _emptyList;
            }

            try
            {
                return JsonUtil.DeserializeObject<List<KeywordSearcher>>(rawString);
            }
            catch (Exception ex)
            {
                Logging.LogWarning($"Could not read content for override: {overrideProperty}. Error: {ex}");
            }

            return _emptyList;
        }

        /// <summary>
        /// Ensures only valid keywords for the currently supported languages are returned in the list.
        /// </summary>
        /// <param name="localKeywords">The local keywords to remove ignored language values from.</param>
        /// <returns>A filtered list of <see cref="KeywordSearcher"/>.</returns>
        private List<KeywordSearcher> FilterKeywordsForLanguage(List<KeywordSearcher> localKeywords)
        {
            // A keyword with no Languages list applies to every language. Otherwise it is kept
            // only when its list contains the agent's language. The result is always a new list,
            // so the input is left unchanged.
            return localKeywords.Where(p => p.Languages == null || p.Languages.Contains(_language)).ToList();
        }
    }
}
