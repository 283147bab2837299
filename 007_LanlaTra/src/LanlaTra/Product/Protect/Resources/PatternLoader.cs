namespace LanlaTra.Product.Protect.Resources {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using DalteNo;
    using DalteNo.Configurations;
    using DalteNo.Logs;
    using DalteNo.Serialization;
    using DalteNo.TeamServerMessages.Protect;
    using NLog;

    /// <summary>
    /// Provides the ability for the Protect subsystem to load pattern and keyword data for 
    /// supported rules from:
    ///   1. Local file
    ///   2. Embedded resources of a given assembly
    /// 
    /// Each loaded pattern is filtered given the configured language.
    /// </summary>
    public class PatternLoader {
        private static readonly ILogger Logger = NLogManager.CreateLogger("PatternLoader");

        /// <summary>
        /// Shared instance returned for every missing or unreadable rule; it is only read through
        /// LINQ filtering, which builds a new list, so it is never handed out directly.
        /// </summary>
        private static readonly List<PatternSearcher> _emptyList = new List<PatternSearcher>();

        private readonly IResourceLoader _resourceLoader;
        private readonly string _language;
        
        /// <summary>
        /// The language string is matched exactly against each pattern's Languages entries during
        /// filtering.
        /// </summary>
        public PatternLoader(IResourceLoader resourceLoader, string language) {
            _resourceLoader = resourceLoader;
            _language = language;
        }
        
        /// <summary>
        /// Loads pattern searchers for the Protect subsystem from local file data
        /// </summary>
        /// <param name="localFilepath">Fully qualified path to the directory containing
        ///         child directories for each protect rule that holds the raw data in
        ///         appropriately format patterns.json file.
        ///
        ///         e.g. path to dir -&gt; ./resources/rules/ (contained the following child directories:
        ///             sql-injection/
        ///             reflected-xss/
        ///             cmd-injection/
        ///             path-traversal/
        ///             unsafe-file-upload/)
        /// </param>
        /// <returns>A map of rule ID keys to lists of pattern searchers specific to the keyed rule</returns>
        public Dictionary<string, List<PatternSearcher>> LoadFromLocalFilePath(string localFilepath) {
            // All five rule IDs are always present as keys, each mapped to an empty list when its
            // data is missing or malformed.
            var patterns = new Dictionary<string, List<PatternSearcher>>();
            SetPatternsForRule("sql-injection", patterns, GetPatternsFromPath(localFilepath, "sql-injection"));
            SetPatternsForRule("cmd-injection", patterns, GetPatternsFromPath(localFilepath, "cmd-injection"));
            SetPatternsForRule("reflected-xss", patterns, GetPatternsFromPath(localFilepath, "reflected-xss"));
            SetPatternsForRule("path-traversal", patterns, GetPatternsFromPath(localFilepath, "path-traversal"));
            SetPatternsForRule("unsafe-file-upload", patterns, GetPatternsFromPath(localFilepath, "unsafe-file-upload"));
            return patterns;
        }

        /// <summary>
        /// Loads pattern searchers for the Protect subsystem from embedded assembly resource data
        /// </summary>
        /// <param name="config">The configuration instance to load override settings from</param>
        /// <param name="assemblyWithResources">The assembly instance containing embedded assemblies</param>
        /// <returns>A map of rule ID keys to lists of pattern searchers specific to the keyed rule</returns>
        public Dictionary<string, List<PatternSearcher>> LoadFromEmbeddedAssembly(IConfiguration config, Assembly assemblyWithResources) {
            var patterns = new Dictionary<string, List<PatternSearcher>>();
            // Each rule's resource name is read from its own config property; an unset property
            // leaves that rule empty without affecting the others.
            SetPatternsForRule("sql-injection", patterns, GetPatternsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_sqlinjection_patternsoverride"));
            SetPatternsForRule("cmd-injection", patterns, GetPatternsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_cmdinjection_patternsoverride"));
            SetPatternsForRule("reflected-xss", patterns, GetPatternsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_xss_patternsoverride"));
            SetPatternsForRule("path-traversal", patterns, GetPatternsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_pathtraversal_patternsoverride"));
            SetPatternsForRule("unsafe-file-upload", patterns, GetPatternsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_unsafefileupload_patternsoverride"));
            return patterns;
        }

        private void SetPatternsForRule(string ruleId, Dictionary<string, List<PatternSearcher>> patterns, List<PatternSearcher> rulePatterns) {
            // Filtering happens here so every source passes through the same language check before
            // storage; the input list must not be null.
            rulePatterns = FilterPatternsForLanguage(rulePatterns);
            patterns[ruleId] = rulePatterns;
            Logger.Debug(() => $"Loaded {rulePatterns.Count} local patterns for '{ruleId}'.");
        }

        /// <summary>
        /// Loads patterns for the specified rule at a local file path
        /// </summary>
        /// <param name="basePath">The path to the directory holding child directories of available rules</param>
        /// <param name="ruleId">The rule ID of the available rule where the pattern data is</param>
        private List<PatternSearcher> GetPatternsFromPath(string basePath, string ruleId) {
            // Expects one subfolder per rule ID, e.g. "<base>/sql-injection/patterns.json";
            // relative bases are resolved by the resource loader's search order.
            var path = Path.Combine(basePath, ruleId, "patterns.json");
            var content = _resourceLoader.Load(path, null);
            if (string.IsNullOrEmpty(content)) {
                Logger.Warn("No rules data loaded for " + path);
                return _emptyList;
            }
            try {
                // Deserialization may return null for content such as the JSON literal null, which
                // would then fail in the language filter.
                var searchers = JsonUtil.DeserializeObject<List<PatternSearcher>>(content);
                return searchers;
            }
            catch (Exception e) {
                var message = "Could not read local pattern content for " + ruleId + " from " + path + ".";
                Logger.Warn(e, message);
            }
            return _emptyList;
        }

        private List<PatternSearcher> GetPatternsFromAssembly(IConfiguration config, Assembly embeddedAssembly, string overrideProperty) {
            // The config value is a manifest resource name inside the assembly, not a file path.
            var overrideResource = config.GetStringValue(overrideProperty);
            if (string.IsNullOrEmpty(overrideResource)) {
                Logger.Warn($"No resource path specified in '{overrideProperty}' for {embeddedAssembly.GetName()}");
                return _emptyList;
            }
            var content = _resourceLoader.Load(overrideResource, embeddedAssembly);
            if (string.IsNullOrEmpty(content)) {
                Logger.Warn($"No data found in '{overrideProperty}' for {embeddedAssembly.GetName()}");
                return _emptyList;
            }

            try {
                var searchers = JsonUtil.DeserializeObject<List<PatternSearcher>>(content);
                return searchers;
            }
            catch (Exception e) {
                var message = $"Could not read content in {overrideProperty} for {embeddedAssembly.GetName()}.";
                Logger.Warn(e, message);
            }
            return _emptyList;
        }

        /// <summary>
        /// Filters patterns to be only those that are for the configured language. The 
        /// pattern data is expected to support multiple languages, but this specific instance of
        /// the agent only cares about those that apply to .NET runtimes.
        /// </summary>
        /// <param name="localPatterns">The loaded local patterns before language filtering</param>
        /// <returns>A filtered list of the pattern searchers for only those that apply to 
        /// .NET runtimes</returns>
        private List<PatternSearcher> FilterPatternsForLanguage(List<PatternSearcher> localPatterns) {
            // Patterns with no language list apply to all languages; e.g. Languages
            // ["dotnet","java"] is kept when _language is "dotnet", and ["java"] is dropped.
            return localPatterns.Where(p => (p.Languages == null) || p.Languages.Contains(_language)).ToList();
        }
    }
}
