/*
 * Reads a JSON list of bot-block definitions, either from a fixed bot-blocker/bot-blockers.json
 * path under a local directory or from an embedded assembly resource whose path comes from
 * configuration, always through the injected resource loader. A missing configuration value, empty
 * content, JSON that fails to deserialize or JSON that deserializes to null all produce one shared
 * static empty list instead of an exception, so callers never receive null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.Protect;

namespace LanlaTra.Protect.Resources
{
    public class BotBlockLoader
    {
        /// <summary>
        /// Every failure return hands out this same instance, so callers must treat returned lists
        /// as read-only or later failures would return their additions.
        /// </summary>
        private static readonly List<BotBlockDefinition> _emptyList = new List<BotBlockDefinition>();
        private readonly IResourceLoader _resourceLoader;

        public BotBlockLoader(IResourceLoader resourceLoader)
        {
            _resourceLoader = resourceLoader;
        }

        /// <summary>
        /// Loads bot blocker from embedded assembly resources
        /// </summary>
        public List<BotBlockDefinition> LoadFromEmbeddedAssembly(IConfiguration config, Assembly assemblyWithResources)
        {
            return GetBotBlocksFromAssembly(assemblyWithResources, config);
        }

        public List<BotBlockDefinition> LoadFromLocalFilePath(string localFilepath)
        {
            // For example, a base of data gives data/bot-blocker/bot-blockers.json, with
            // separators chosen by the platform.
            var filePath = Path.Combine(localFilepath, "bot-blocker", "bot-blockers.json");
            // Loaded with a null assembly, in contrast with the embedded path, which passes the
            // assembly holding the resource.
            var localContent = _resourceLoader.Load(filePath, null);

            if (string.IsNullOrEmpty(localContent))
            {
                Logging.GlobalLogger.Warn("No bot data data loaded for " + filePath);
                return _emptyList;
            }

            try
            {
                // A JSON literal null deserializes to null, which is mapped to the shared empty
                // list.
                return JsonUtil.DeserializeObject<List<BotBlockDefinition>>(localContent) ?? _emptyList;
            }
            catch (Exception e)
            {
                var message = "Could not read local content for bot-blocker from " + filePath + ".";
                Logging.GlobalLogger.Warn(e, message);
            }

            return _emptyList;
        }

        private List<BotBlockDefinition> GetBotBlocksFromAssembly(Assembly assemblyWithResources, IConfiguration config)
        {
            // This configuration value names the embedded resource, and without it there is
            // nothing to load.
            var resourcePath = config.GetStringValue("agent.dotnet.secret.protect_botblocking_patternsoverride");
            if (string.IsNullOrEmpty(resourcePath))
            {
                Logging.GlobalLogger.Warn($"No resource path specified in '{"agent.dotnet.secret.protect_botblocking_patternsoverride"}' for {assemblyWithResources.GetName()}");
                return _emptyList;
            }

            var localContent = _resourceLoader.Load(resourcePath, assemblyWithResources);
            // Unlike the local-file path, empty resource content returns here without logging a
            // warning.
            if(string.IsNullOrEmpty(localContent))
                return _emptyList;
            
            try
            {
                return JsonUtil.DeserializeObject<List<BotBlockDefinition>>(localContent) ?? _emptyList;
            }
            catch (Exception e)
            {
                var message = $"Could not read local content for bot-blocker from {resourcePath} in {assemblyWithResources.GetName()}.";
                Logging.GlobalLogger.Warn(e, message);
            }

            return _emptyList;
        }
    }
}
