/*
 * Builds, for each protection rule, the list of pattern searchers that apply to the configured
 * language. Both public methods fill a fresh dictionary with the same five rule ids and differ
 * only in the source. One source is a directory tree read through the resource loader's file
 * search. The other is embedded resources whose names come from per-rule configuration keys. A
 * missing key, empty data or unparsable JSON is logged and becomes an empty list, so a failing
 * rule leaves an empty entry without stopping the others. SetPatternsForRule drops patterns meant
 * for other languages before storing each list.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.Protect;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using NLog;
using DalteNo.Protect.Resources;

namespace LanlaTra.Product.Protect.Resources
{
    public class PatternLoader
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("PatternLoader");
        /// <summary>
        /// Shared fallback for the failure paths; it is never stored itself, because filtering
        /// copies it into a new list.
        /// </summary>
        private static readonly List<PatternSearcher> _emptyList = new List<PatternSearcher>();
        private readonly IResourceLoader _resourceLoader;
        /// <summary>
        /// Matched against each pattern's Languages entries when filtering.
        /// </summary>
        private readonly string _language;

        public PatternLoader(IResourceLoader resourceLoader, string language)
        {
            _resourceLoader = resourceLoader;
            _language = language;
        }

        public Dictionary<string, List<PatternSearcher>> LoadFromLocalFilePath(string localFilepath)
        {
            var patterns = new Dictionary<string, List<PatternSearcher>>();
            // Each rule reads basePath/ruleId/patterns.json. For example, base 'custom' gives
            // 'custom/sql-injection/patterns.json', which the file search then tries under each
            // root.
            SetPatternsForRule("sql-injection", patterns, GetPatternsFromPath(localFilepath, "sql-injection"));
            SetPatternsForRule("cmd-injection", patterns, GetPatternsFromPath(localFilepath, "cmd-injection"));
            SetPatternsForRule("reflected-xss", patterns, GetPatternsFromPath(localFilepath, "reflected-xss"));
            SetPatternsForRule("path-traversal", patterns, GetPatternsFromPath(localFilepath, "path-traversal"));
            SetPatternsForRule("unsafe-file-upload", patterns, GetPatternsFromPath(localFilepath, "unsafe-file-upload"));
            return patterns;
        }

        public Dictionary<string, List<PatternSearcher>> LoadFromEmbeddedAssembly(IConfiguration config, Assembly assemblyWithResources)
        {
            var patterns = new Dictionary<string, List<PatternSearcher>>();
            // Each config key holds the manifest resource name to read from the assembly; a rule
            // whose key is unset gets an empty list.
            SetPatternsForRule("sql-injection", patterns, GetPatternsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_sqlinjection_patternsoverride"));
            SetPatternsForRule("cmd-injection", patterns, GetPatternsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_cmdinjection_patternsoverride"));
            SetPatternsForRule("reflected-xss", patterns, GetPatternsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_xss_patternsoverride"));
            SetPatternsForRule("path-traversal", patterns, GetPatternsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_pathtraversal_patternsoverride"));
            SetPatternsForRule("unsafe-file-upload", patterns, GetPatternsFromAssembly(config, assemblyWithResources, "agent.dotnet.secret.protect_unsafefileupload_patternsoverride"));
            return patterns;
        }

        private void SetPatternsForRule(
            string ruleId, Dictionary<string, List<PatternSearcher>> patterns, List<PatternSearcher> rulePatterns)
        {
            rulePatterns = FilterPatternsForLanguage(rulePatterns);
            // Indexer assignment replaces any earlier entry for the rule instead of throwing on a
            // duplicate key.
            patterns[ruleId] = rulePatterns;
            Logger.Debug(() => $"Loaded {rulePatterns.Count} local patterns for '{ruleId}'.");
        }

        private List<PatternSearcher> GetPatternsFromPath(string basePath, string ruleId)
        {
            var fullPath = Path.Combine(basePath, ruleId, "patterns.json");
            // Passing null for the assembly makes the loader search the file system, not embedded
            // resources.
            var rawData = _resourceLoader.Load(fullPath, null);
            if (string.IsNullOrEmpty(rawData))
            {
                Logger.Warn($"No rules data loaded for {fullPath}");
                return _emptyList;
            }
            // Parse failures are caught, so one malformed rule file leaves only that rule empty.
            try
            {
                return JsonUtil.DeserializeObject<List<PatternSearcher>>(rawData);
            }
            catch (Exception e)
            {
                var message = $"Could not read local pattern content for {ruleId} from {fullPath}.";
                Logger.Warn(e, message);
            }
            return _emptyList;
        }

        private List<PatternSearcher> GetPatternsFromAssembly(IConfiguration config, Assembly embeddedAssembly, string overrideProperty)
        {
            var resourceLocation = config.GetStringValue(overrideProperty);
            if (string.IsNullOrEmpty(resourceLocation))
            {
                Logger.Warn($"No resource path specified in '{overrideProperty}' for {embeddedAssembly.GetName()}");
                return _emptyList;
            }

            var rawData = _resourceLoader.Load(resourceLocation, embeddedAssembly);
            if (string.IsNullOrEmpty(rawData))
            {
                Logger.Warn($"No data found in '{overrideProperty}' for {embeddedAssembly.GetName()}");
                return _emptyList;
            }
            try
            {
                return JsonUtil.DeserializeObject<List<PatternSearcher>>(rawData);
            }
            catch (Exception e)
            {
                var message = $"Could not read content in {overrideProperty} for {embeddedAssembly.GetName()}.";
                Logger.Warn(e, message);
            }
            return _emptyList;
        }

        private List<PatternSearcher> FilterPatternsForLanguage(List<PatternSearcher> localPatterns)
        {
            // A pattern with no Languages list applies to every language; otherwise it is kept
            // only if its list contains the configured language. For example, with language
            // 'dotnet', a pattern listing only 'java' is dropped, while one with null Languages
            // stays.
            return localPatterns.Where(p => p.Languages == null || p.Languages.Contains(_language)).ToList();
        }
    }
}
