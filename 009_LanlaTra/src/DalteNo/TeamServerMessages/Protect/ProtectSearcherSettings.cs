/*
 * Groups keyword searchers, pattern searchers and bot block definitions for protobuf
 * serialization. The searchers are held in string-keyed dictionaries of lists. The constructor
 * creates empty collections, so a freshly built instance has no null members.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace DalteNo.TeamServerMessages.Protect
{
    [ProtoContract]
    public class ProtectSearcherSettings
    {
        public ProtectSearcherSettings()
        {
            Keywords = new Dictionary<string, List<KeywordSearcher>>();
            Patterns = new Dictionary<string, List<PatternSearcher>>();
            BadBotBlocks = new List<BotBlockDefinition>();
        }

        [ProtoMember(1)]
        public Dictionary<string, List<KeywordSearcher>> Keywords { get; set; }

        [ProtoMember(2)]
        public Dictionary<string, List<PatternSearcher>> Patterns { get; set; }

        [ProtoMember(3)]
        public List<BotBlockDefinition> BadBotBlocks { get; set; }
    }
}
