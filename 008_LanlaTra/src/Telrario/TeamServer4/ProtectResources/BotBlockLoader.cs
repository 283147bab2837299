/*
 * Turns a line-based bot pattern resource into BotBlockDefinition entries, unless a list is
 * already supplied. Load returns a non-null input list unchanged. Otherwise LoadInfo asks the
 * injected IResourceLoader for the content named by the override config property and parses it
 * line by line. A '[mozilla]' or '^' prefix on a line chooses how that pattern is stored.
 */
namespace Telrario.TeamServer4.ProtectResources
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;

    using DalteNo.Configurations;
    using DalteNo.TeamServerMessages.Protect;

    public class BotBlockLoader
    {
        private const string DefaultMozillaToken = "[mozilla]";

        private readonly IResourceLoader resourceLoader;

        public BotBlockLoader(IResourceLoader resourceLoader)
            => this.resourceLoader = resourceLoader;

        public List<BotBlockDefinition> Load(List<BotBlockDefinition> botBlocks, IConfiguration config, Assembly assemblyWithResources)
        {
            // Only a null list triggers loading; an empty but non-null list is returned as is and
            // stays empty.
            if (botBlocks == null)
                return LoadInfo(assemblyWithResources, config);

            return botBlocks;
        }

        private List<BotBlockDefinition> LoadInfo(Assembly dll, IConfiguration config)
        {
            var botBlocks = new List<BotBlockDefinition>();

            var data = resourceLoader.Load(config, "agent.dotnet.secret.protect_botblocking_patternsoverride", dll);

            // Missing content gives an empty list rather than null, so callers get a list either
            // way.
            if (string.IsNullOrEmpty(data))
            {
                return botBlocks;
            }

            using (var reader = new StringReader(data))
            {
                string line;

                while ((line = reader.ReadLine()) != null)
                {
                    // Empty lines and '#' comments are skipped. A line holding only spaces is not
                    // empty here and becomes a pattern.
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // This is checked before '^', so '[mozilla]^x' yields Bot '^x' with no start
                    // anchor.
                    if (line.StartsWith(DefaultMozillaToken, StringComparison.Ordinal))
                    {
                        botBlocks.Add(new BotBlockDefinition
                        {
                            Bot = line.Substring(DefaultMozillaToken.Length),
                            IsCaseSensitive = true,
                            IsStartAnchor = false,
                        });
                        continue;
                    }

                    // For example, '^curl' becomes Bot 'curl' anchored to the start, while 'curl'
                    // is kept as is and unanchored. Every entry is case sensitive whichever branch
                    // builds it.
                    var botBlock = line.StartsWith("^", StringComparison.Ordinal)
                        ? new BotBlockDefinition
                        {
                            Bot = line.Substring(1),
                            IsCaseSensitive = true,
                            IsStartAnchor = true,
                        }
                        : new BotBlockDefinition
                        {
                            Bot = line,
                            IsCaseSensitive = true,
                            IsStartAnchor = false,
                        };

                    botBlocks.Add(botBlock);
                }
            }

            return botBlocks;
        }
    }
}
