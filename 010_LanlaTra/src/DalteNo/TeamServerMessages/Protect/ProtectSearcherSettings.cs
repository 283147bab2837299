/*
 * Groups keyword and pattern searchers into string-keyed dictionaries of lists, plus bot block
 * definitions; it carries no data-contract attributes.
 */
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
