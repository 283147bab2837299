using DalteNo.TeamServerMessages.Protect;
namespace DalteNo.Protect.Resources
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using DalteNo.Configurations;
    using DalteNo.Logs;
    using DalteNo.Serialization;
    using DalteNo.TeamServerMessages.Protect;

    /// <summary>
    /// Loads the bot block data for the agent to use.
    /// </summary>
    public class BotBlockLoader
    {
        /// <summary>
        /// One shared empty list is returned for every missing, empty or unreadable source, so
        /// callers always get a list and never null.
        /// </summary>
        private static readonly List<BotBlockDefinition> _emptyList = new List<BotBlockDefinition>();
        private readonly IResourceLoader _resourceLoader;

        /// <summary>
        /// Constructs a BotBlockLoader with the provided resource loader strategy.
        /// </summary>
        /// <param name="resourceLoader"></param>
        public BotBlockLoader(IResourceLoader resourceLoader)
        {
            _resourceLoader = resourceLoader;
        }

        /// <summary>
        /// Read the data in as bot blockers from the provided embedded assembly.
        /// </summary>
        /// <param name="config">The configuration to read from.</param>
        /// <param name="assemblyWithResources">The assembly with embedded resources.</param>
        /// <returns>A populated list of bot-blockers. May be empty.</returns>
        public List<BotBlockDefinition> LoadFromEmbeddedAssembly(IConfiguration config, Assembly assemblyWithResources)
        {
            return GetBotBlocksFromAssembly(assemblyWithResources, config);
        }

        /// <summary>
        /// Attemps to find the bot-blocks on the local filepath provided.
        /// </summary>
        /// <param name="localFilepath">The filepath to find the rule pattern setups in.</param>
        /// <returns>A populated list of bot-blockers. May be empty.</returns>
        public List<BotBlockDefinition> LoadFromLocalFilePath(string localFilepath)
        {
            var rawString = string.Empty;
            // For a folder "C:\agent" the file looked up is
            // "C:\agent\bot-blocker\bot-blockers.json". A relative folder is resolved by the
            // resource loader against its own search folders.
            var findPath = Path.Combine(localFilepath, "bot-blocker", "bot-blockers.json");
            // Passing a null assembly makes the resource loader read from the file system instead
            // of from embedded resources.
            rawString = _resourceLoader.Load(findPath, null);

            if (string.IsNullOrEmpty(rawString))
            {
                Logging.LogWarning(() => "No bot data data loaded for " + findPath);
                return _emptyList;
            }

            try
            {
                var blockers = JsonUtil.DeserializeObject<List<BotBlockDefinition>>(rawString);
                // The JSON text "null" deserializes to null. It is mapped to the empty list so
                // this method never returns null.
                if (blockers == null)
                {
                    blockers = _emptyList;
                }

                return blockers;
            }
            catch (Exception ex)
            {
                Logging.LogWarning(() => $"Could not read local content for bot-blocker from {findPath}. Error: {ex}");
            }

            return _emptyList;
        }

        private List<BotBlockDefinition> GetBotBlocksFromAssembly(Assembly assemblyWithResources, IConfiguration config)
        {
            // The setting holds the manifest resource name inside the assembly, not a file path.
            // Without it, no embedded bot data is read and an empty list is returned.
            var path = config.GetStringValue("agent.dotnet.secret.protect_botblocking_patternsoverride");
            if (string.IsNullOrEmpty(path))
            {
                Logging.LogWarning(() => $"No resource path specified in 'agent.dotnet.secret.protect_botblocking_patternsoverride' for {assemblyWithResources.GetName()}");
                return _emptyList;
            }

            var rawString = _resourceLoader.Load(path, assemblyWithResources);
            if (string.IsNullOrEmpty(rawString))
            {
                return _emptyList;
            }

            try
            {
                // A malformed resource is caught below, logged, and turned into an empty list, so
                // bot blocking simply has no entries instead of failing agent start-up.
                var blockers = JsonUtil.DeserializeObject<List<BotBlockDefinition>>(rawString);
                if (blockers == null)
                {
                    blockers = _emptyList;
                }

                return blockers;
            }
            catch (Exception ex)
            {
                Logging.LogWarning(() => $"Could not read local content for bot-blocker from {path} in {assemblyWithResources.GetName()}. Error: {ex}");
            }

            return _emptyList;
        }
    }
}
