/*
 * Reads bot-blocking definitions as JSON text through the injected resource loader, either from a
 * fixed subpath under a local directory or from an assembly resource whose path comes from
 * configuration, and deserializes them into a list. Every missing, empty, null or unparseable
 * input ends in the same shared empty list rather than an exception, and most of those cases log a
 * warning.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace DalteNo.ProtectResources
{
    public class BotBlockLoader
    {
        private const string MozillaSignatureMarker = "[mozilla]";

        /// <summary>
        /// One shared instance is returned by every failure path, so callers get the same list
        /// object whenever nothing loads.
        /// </summary>
        private static readonly List<BotBlockDefinition> _emptyList = new List<BotBlockDefinition>();

        private readonly IResourceLoader _resourceLoader;

        public BotBlockLoader(IResourceLoader resourceLoader)
        {
            _resourceLoader = resourceLoader;
        }

        public List<BotBlockDefinition> LoadFromEmbeddedAssembly(IConfiguration config, Assembly assemblyWithResources)
        {
            return GetBotBlocksFromAssembly(assemblyWithResources, config);
        }

        public List<BotBlockDefinition> LoadFromLocalFilePath(string localFilepath)
        {
            // Path.Combine uses the platform separator, so "/res" becomes
            // "/res/bot-blocker/bot-blockers.json" on Linux; the loader is given null for the
            // assembly, unlike the embedded variant.
            string resourcePath = Path.Combine(localFilepath, "bot-blocker", "bot-blockers.json");
            string botData = _resourceLoader.Load(resourcePath, null);

            if (string.IsNullOrEmpty(botData))
            {
                Logging.LogWarning(() => "No bot data data loaded for " + resourcePath);
                return _emptyList;
            }

            try
            {
                // JSON text that deserializes to null is turned into the empty list by the
                // coalesce.
                return JsonUtil.DeserializeObject<List<BotBlockDefinition>>(botData) ?? _emptyList;
            }
            catch (Exception ex)
            {
                Logging.LogWarning(() =>
                    $"Could not read local content for bot-blocker from {resourcePath}. Error: {ex}");
            }

            return _emptyList;
        }
        
        private List<BotBlockDefinition> GetBotBlocksFromAssembly(
            Assembly assemblyWithResources,
            IConfiguration config)
        {
            string resourcePath = config.GetStringValue("agent.dotnet.secret.protect_botblocking_patternsoverride");
            if (string.IsNullOrEmpty(resourcePath))
            {
                Logging.LogWarning(() =>
                    $"No resource path specified in 'agent.dotnet.secret.protect_botblocking_patternsoverride' for {assemblyWithResources.GetName()}");

                return _emptyList;
            }

            string botData = _resourceLoader.Load(resourcePath, assemblyWithResources);

            // Unlike the local path case, empty resource data returns without logging a warning.
            if (string.IsNullOrEmpty(botData))
            {
                return _emptyList;
            }

            try
            {
                return JsonUtil.DeserializeObject<List<BotBlockDefinition>>(botData) ?? _emptyList;
            }
            catch (Exception ex)
            {
                Logging.LogWarning(() =>
                    $"Could not read local content for bot-blocker from {resourcePath} in {assemblyWithResources.GetName()}. Error: {ex}");
            }

            return _emptyList;
        }
    }
}
