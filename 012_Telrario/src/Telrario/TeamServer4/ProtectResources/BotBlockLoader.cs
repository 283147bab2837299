/*
 * Builds the list of bot-block definitions, keeping any list passed in and otherwise parsing a
 * line-based override text fetched through the injected resource loader. Each non-empty line that
 * does not start with '#' becomes one definition. A leading caret sets the start-anchor flag and
 * is stripped, and a leading "[mozilla]" marker is stripped without anchoring. Every definition
 * produced here is marked case-sensitive.
 */
using DalteNo.CommonConfig;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Telrario.TeamServer4.ProtectResources
{
    public class BotBlockLoader
    {
        /// <summary>
        /// Prefix stripped from an override line, leaving the rest as the pattern; for example
        /// "[mozilla]abc" yields Bot "abc" with no start anchor.
        /// </summary>
        private const string MozillaSignatureMarker = "[mozilla]";
        private readonly IResourceLoader _resourceLoader;

        public BotBlockLoader(IResourceLoader resourceLoader)
        {
            _resourceLoader = resourceLoader;
        }

        public List<BotBlockDefinition> Load(
            List<BotBlockDefinition> botBlocks,
            IConfig config,
            Assembly assemblyWithResources)
        {
            // A non-null list, even an empty one, is returned as is; the override text is read
            // only when the list is null, and that path never returns null.
            return botBlocks ?? GetBotBlocks(assemblyWithResources, config);
        }

        private List<BotBlockDefinition> GetBotBlocks(Assembly assemblyWithResources, IConfig config)
        {
            List<BotBlockDefinition> list = new List<BotBlockDefinition>();
            var resource = _resourceLoader.Load(config, "agent.dotnet.secret.protect_botblocking_patternsoverride", assemblyWithResources);
            if (string.IsNullOrEmpty(resource))
            {
                // An absent or empty override gives an empty list, not null, so callers can
                // iterate the result directly.
                return new List<BotBlockDefinition>();
            }

            using (StringReader reader = new StringReader(resource))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Ordinal checks only: a line holding just spaces is not empty here and
                    // becomes a definition of its own.
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Checked before the caret case, so "[mozilla]^abc" yields Bot "^abc" with no
                    // start anchor.
                    if (line.StartsWith(MozillaSignatureMarker, StringComparison.Ordinal))
                    {
                        list.Add(new BotBlockDefinition
                        {
                            Bot = line.Substring(MozillaSignatureMarker.Length),
                            IsCaseSensitive = true,
                            IsStartAnchor = false
                        });
                    }
                    else if (line.StartsWith("^", StringComparison.Ordinal))
                    {
                        // For example "^abc" yields Bot "abc" with IsStartAnchor set.
                        BotBlockDefinition param = new BotBlockDefinition();
                        param.Bot = line.Substring(1);
                        param.IsCaseSensitive = true;
                        param.IsStartAnchor = true;
                        list.Add(param);
                    }
                    else
                    {
                        // Any other line is kept verbatim, including leading or trailing spaces.
                        BotBlockDefinition param = new BotBlockDefinition();
                        param.Bot = line;
                        param.IsCaseSensitive = true;
                        param.IsStartAnchor = false;
                        list.Add(param);
                    }
                }

                return list;
            }
        }
    }
}
