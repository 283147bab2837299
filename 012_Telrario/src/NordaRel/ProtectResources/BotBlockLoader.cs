/*
 * Builds the list of bot-block definitions. A list supplied by the caller is preferred; otherwise
 * override text fetched through the IResourceLoader is parsed line by line. Each kept line becomes
 * one case-sensitive definition. A "[mozilla]" prefix is removed. A leading "^" is removed and
 * marks the entry as anchored to the start.
 */
using System;
using System.IO;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.CommonConfig;
using DalteNo.Utilities;
using System.Collections.Generic;
using System.Reflection;

namespace NordaRel.ProtectResources
{
    public class BotBlockLoader
    {
        /// <summary>
        /// This is the prefix of a BotBlock if it was taken from a Mozilla product signature
        /// </summary>
        private const string MozillaSignatureMarker = "[mozilla]";

        private readonly IResourceLoader _resourceLoader;

        public BotBlockLoader(IResourceLoader resourceLoader)
        {
            _resourceLoader = resourceLoader;
        }

        public List<BotBlockDefinition> Load(List<BotBlockDefinition> botBlocks, IConfig config, Assembly assemblyWithResources)
        {
            // Any non-null list, even an empty one, is returned unchanged and the override is
            // never read.
            return botBlocks ?? GetBotBlocks(assemblyWithResources, config);
        }

        private List<BotBlockDefinition> GetBotBlocks(Assembly assemblyWithResources, IConfig config)
        {
            var botBlocks = new List<BotBlockDefinition>();
            var rawBotBlocks = _resourceLoader.Load(config, "agent.dotnet.secret.protect_botblocking_patternsoverride",
                assemblyWithResources);
            // Null or empty override text yields an empty list, never null.
            if (string.IsNullOrEmpty(rawBotBlocks))
            {
                return botBlocks;
            }
            using (var reader = new StringReader(rawBotBlocks))
            {
                string bot;
                while ((bot = reader.ReadLine()) != null)
                {
                    // Blank lines and lines starting with "#" are skipped. Lines of only
                    // whitespace are not skipped and become definitions as they stand.
                    if (string.IsNullOrEmpty(bot) || bot.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // Turn the bot into a Mozilla signature check, if that is what it is
                    if (bot.StartsWith(MozillaSignatureMarker, StringComparison.Ordinal))
                    {
                        // The marker is checked before "^", so "[mozilla]^abc" yields Bot "^abc"
                        // with no start anchor.
                        botBlocks.Add(new BotBlockDefinition()
                        {
                            Bot = bot.Substring(MozillaSignatureMarker.Length),
                            IsCaseSensitive = true,
                            IsStartAnchor = false
                        });
                    }
                    else if (bot.StartsWith("^", StringComparison.Ordinal))
                    {
                        // The bot is anchored to the start of the content
                        var bot1 = new BotBlockDefinition
                        {
                            Bot = bot.Substring(1),
                            IsCaseSensitive = true,
                            IsStartAnchor = true
                        };
                        // For example "^abc" becomes Bot "abc" with IsStartAnchor true.
                        botBlocks.Add(bot1);
                    }
                    else
                    {
                        // Normal case
                        var bot1 = new BotBlockDefinition
                        {
                            Bot = bot,
                            IsCaseSensitive = true,
                            IsStartAnchor = false
                        };
                        botBlocks.Add(bot1);
                    }
                }

            }

            return botBlocks;
        }
    }
}
