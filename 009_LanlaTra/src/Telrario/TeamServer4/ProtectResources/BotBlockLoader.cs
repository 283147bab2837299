/*
 * Produces the list of bot-block definitions. A non-null list passed in is used as is, and only a
 * null one causes the override text named by a configuration property to be read through the
 * resource loader and parsed line by line. Each line that is not blank and does not start with #
 * becomes one case-sensitive definition. A leading ^ marks a start-anchored match, and a leading
 * [mozilla] prefix is dropped.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Utilities;
using DalteNo.TeamServerMessages.Protect;

namespace Telrario.TeamServer4.ProtectResources
{
    public class BotBlockLoader
    {
        /// <summary>
        /// This prefix is stripped before the line is stored, and the remainder is never
        /// start-anchored, so "[mozilla]^x" keeps the caret in Bot and is unanchored.
        /// </summary>
        const string StartOfLineIndicators = "[mozilla]";
        readonly IResourceLoader _resourceLoader;

        public BotBlockLoader(IResourceLoader resourceLoader)
        {
            _resourceLoader = resourceLoader;
        }

        public List<BotBlockDefinition> Load(List<BotBlockDefinition> botBlocks, IConfiguration config, Assembly assemblyWithResources)
        {
            return botBlocks == null
                ? LoadFromConfiguration(assemblyWithResources, config)
                : botBlocks;
        }

        private List<BotBlockDefinition> LoadFromConfiguration(Assembly assemblyWithResources, IConfiguration config)
        {
            var botBlocks = new List<BotBlockDefinition>();

            var contents = _resourceLoader.Load(config, "agent.dotnet.secret.protect_botblocking_patternsoverride", assemblyWithResources);

            // Missing or empty override content yields an empty list rather than null, so the
            // caller gets no bot blocks instead of an error.
            if (string.IsNullOrEmpty(contents))
            {
                return botBlocks;
            }

            using (var reader = new System.IO.StringReader(contents))
            {
                string line;

                while ((line = reader.ReadLine()) != null)
                {
                    // Lines are not trimmed, so a line of spaces, or one with whitespace before #,
                    // is kept as a pattern.
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (line.StartsWith(StartOfLineIndicators, StringComparison.Ordinal))
                    {
                        botBlocks.Add(new BotBlockDefinition
                        {
                            Bot = line.Substring(StartOfLineIndicators.Length),
                            IsCaseSensitive = true,
                            IsStartAnchor = false
                        });
                    }
                    else
                    {
                        // For example, "^curl" becomes Bot "curl" anchored to the start, while
                        // "curl" stays unanchored.
                        var botBlock = line.StartsWith("^", StringComparison.Ordinal)
                            ? new BotBlockDefinition { Bot = line.Substring(1), IsCaseSensitive = true, IsStartAnchor = true }
                            : new BotBlockDefinition { Bot = line, IsCaseSensitive = true, IsStartAnchor = false };

                        botBlocks.Add(botBlock);
                    }
                }
            }

            return botBlocks;
        }
    }
}
