using System;
using System.Collections.Generic;
using System.Reflection;

using DalteNo.Logs;
using DalteNo.Configurations;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Protect.Resources;

namespace LanlaTra.Product.Protect.Resources
{
    /// <summary>
    /// Loads bot blocks from the local disk or from an assembly.
    /// </summary>
    public class BotBlockLoader
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("BotBlockLoader");
        /// <summary>
        /// One shared instance is returned on every failure path, so callers that modify a returned
        /// list change it for all later empty results.
        /// </summary>
        private static readonly List<BotBlockDefinition> _emptyList = new List<BotBlockDefinition>();
        private readonly IResourceLoader _resourceLoader;

        /// <param name="resourceLoader">The resource loader.</param>
        ///
        public BotBlockLoader(IResourceLoader resourceLoader)
        {
            _resourceLoader = resourceLoader;
        }

        /// <summary>
        /// Loads the resources from an embedded assembly.
        /// </summary>
        /// <param name="config">The configuration.</param>
        /// <param name="assemblyWithResources">The assembly with resources.</param>
        /// <returns>An empty list or a result.</returns>
        public List<BotBlockDefinition> LoadFromEmbeddedAssembly(IConfiguration config, Assembly assemblyWithResources)
        {
            // Bot blocks embedded in the assembly are found only through a configured resource
            // path; the assembly is not searched by name.
            return GetBotBlocksFromAssembly(assemblyWithResources, config);
        }

        /// <summary>
        /// Load the bot blocks from the file path.
        /// </summary>
        /// <param name="localFilepath">The path the the directory for patterns on the local system disk.</param>
        /// <returns>The bot blocks list.</returns>
        public List<BotBlockDefinition> LoadFromLocalFilePath(string localFilepath)
        {
            // Bot-Blocker: bot-blockers.json
            var filepath = System.IO.Path.Combine(localFilepath, "bot-blocker", "bot-blockers.json");
            var content = _resourceLoader.Load(filepath, null);
            // Null and empty content are treated alike: logged and returned as an empty list
            // instead of an error.
            if (string.IsNullOrEmpty(content))
            {
                Logger.Warn("No bot data data loaded for " + filepath);
                return _emptyList;
            }

            try
            {
                var result = JsonUtil.DeserializeObject<List<BotBlockDefinition>>(content);
                // JSON "null" deserializes to null; swapping in the empty list means callers never
                // get null.
                if (result == null)
                {
                    result = _emptyList;
                }

                return result;
            }
            catch (Exception e)
            {
                // Malformed JSON is logged and swallowed so that a bad file leaves bot blocking
                // empty instead of stopping the agent.
                var msg = "Could not read local content for bot-blocker from " + filepath + ".";
                Logger.Warn(e, msg);
            }

            return _emptyList;
        }

        /// <summary>
        /// Loads the resources from the target assembly.
        /// </summary>
        /// <param name="assemblyWithResources">The assembly with rules.</param>
        /// <param name="config">The configuration.</param>
        /// <returns>A list of bot blocks, or an empty list.</returns>
        private List<BotBlockDefinition> GetBotBlocksFromAssembly
            (Assembly assemblyWithResources, IConfiguration config)
        {
            const string configOverride =
                "agent.dotnet.secret.protect_botblocking_patternsoverride";

            // Without this setting nothing is loaded from the assembly; the warning names the
            // assembly to show which load was skipped.
            var resourcePath = config.GetStringValue(configOverride);
            if (string.IsNullOrEmpty(resourcePath))
            {
                Logger.Warn(
                    $"No resource path specified in '{configOverride}' for {assemblyWithResources.GetName()}");
                return _emptyList;
            }

            var content = _resourceLoader.Load(resourcePath, assemblyWithResources);
            // Unlike the file path branch, empty embedded content is returned without a warning.
            if (string.IsNullOrEmpty(content))
            {
                return _emptyList;
            }

            try
            {
                var patterns = JsonUtil.DeserializeObject<List<BotBlockDefinition>>(content);
                if (patterns == null)
                {
                    patterns = _emptyList;
                }

                return patterns;
            }
            catch (Exception e)
            {
                var msg = $"Could not read local content for bot-blocker from {resourcePath} in {assemblyWithResources.GetName()}.";
                Logger.Warn(e, msg);
            }

            return _emptyList;
        }
    }
}
