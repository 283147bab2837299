/*
 * A plain holder, not a data contract, for keyword and pattern searchers grouped under string
 * keys, plus the bot-block definitions. Every property is null until assigned.
 */
using DalteNo.Utilities;
using System.Collections.Generic;

namespace DalteNo.TeamServerMessages.Protect
{
    public class ProtectSearcherSettings
    {
        public Dictionary<string, List<KeywordSearcher>> Keywords { get; set; }

        public Dictionary<string, List<PatternSearcher>> Patterns { get; set; }

        public List<BotBlockDefinition> BadBotBlocks { get; set; }
    }
}
