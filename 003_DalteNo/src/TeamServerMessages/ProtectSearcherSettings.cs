using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using ProtoBuf;
using DalteNo.TeamServerMessages.Protect;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Protect searcher definition as returned from TS.
    /// </summary>
    [ProtoContract]
    public class ProtectSearcherSettings
    {
        /// <summary>
        /// Rule type -> KeywordSearcher
        /// </summary>
        [ProtoMember(1)]
        public Dictionary<string, List<KeywordSearcher>> Keywords { get; set; }

        /// <summary>
        /// Rule type -> PatternSearcher
        /// </summary>
        [ProtoMember(2)]
        public Dictionary<string, List<PatternSearcher>> Patterns { get; set; }

        /// <summary>
        /// Create a new instance of ProtectSearcherSettings.
        /// </summary>
        public ProtectSearcherSettings()
        {
            // Both dictionaries start empty so a message with no keyword or pattern entries leaves
            // them empty rather than null. BadBotBlocks gets no such default and stays null unless
            // the message carries it.
            Keywords = new Dictionary<string, List<KeywordSearcher>>();
            // Keys are rule types. protobuf-net adds decoded entries to these existing instances,
            // so their starting contents matter.
            Patterns = new Dictionary<string, List<PatternSearcher>>();
        }

        /// <summary>
        /// User configured bot block settings passed from TS.
        /// </summary>
        [ProtoMember(3)]
        public List<BotBlockDefinition> BadBotBlocks { get; set; }
    }

    /// <summary>
    /// Protect keyword searcher definition.
    /// </summary>
    [ProtoContract, DataContract]
    public class KeywordSearcher
    {
        /// <summary>
        /// Database key.
        /// </summary>
        [DataMember(Name = "id"), ProtoMember(1)]
        public string Id { get; set; }

        /// <summary>
        /// Keyword string.
        /// </summary>
        [DataMember(Name = "value"), ProtoMember(2)]
        public string KeywordWord { get; set; }

        /// <summary>
        /// Impact score
        /// </summary>
        [DataMember(Name = "score"), ProtoMember(3)]
        public ImpactScore Score { get; set; }

        /// <summary>
        /// Indicates if the keyword is case sensitive.
        /// </summary>
        [DataMember(Name = "caseSensitive"), ProtoMember(4)]
        public bool IsCaseSensitive { get; set; }
    }

    /// <summary>
    /// Protect pattern/regex searcher definition.
    /// </summary>
    [ProtoContract, DataContract]
    public class PatternSearcher
    {
        /// <summary>
        /// Database key.
        /// </summary>
        [DataMember(Name = "id"), ProtoMember(1)]
        public string Id { get; set; }

        /// <summary>
        /// Searcher description.
        /// </summary>
        [DataMember(Name = "description"), ProtoMember(2)]
        public string Description { get; set; }

        /// <summary>
        /// Impact score
        /// </summary>
        [DataMember(Name = "score"), ProtoMember(3)]
        public ImpactScore Score { get; set; }

        /// <summary>
        /// Regex pattern string.
        /// </summary>
        [DataMember(Name = "value"), ProtoMember(4)]
        public string Pattern { get; set; }

        /// <summary>
        /// Indicates if the pattern is case sensitive.
        /// </summary>
        [DataMember(Name = "caseSensitive"), ProtoMember(5)]
        public bool IsCaseSensitive { get; set; }

        /// <summary>
        /// Fast cache version of Pattern.
        /// </summary>
        [ProtoIgnore]
        public Regex RegexPattern { get; set; }
    }

    /// <summary>
    /// Bot blocking data pulled from Protect Rule configuration from TS.
    /// </summary>
    [ProtoContract]
    public class BotBlockingSettings
    {
        /// <summary>
        /// List of patterns to block based on start with.
        /// </summary>
        [ProtoMember(1)]
        public List<string> StartsWithPatterns { get; set; }

        /// <summary>
        /// List of patterns to block based on contains.
        /// </summary>
        [ProtoMember(2)]
        public List<string> ContainsPatterns { get; set; }
    }
}
