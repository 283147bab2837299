/*
 * One pattern-matching rule: the pattern (sent as "value"), an impact score, a case-sensitivity
 * flag, and lists of languages, mandatory features and prohibited features, the same set of fields
 * as KeywordSearcher. There is no Equals override, so equality is by reference.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Protect
{
    [DataContract]
    public class PatternSearcher
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "score")]
        public ImpactScore Score { get; set; }

        [DataMember(Name = "value")]
        public string Pattern { get; set; }

        [DataMember(Name = "caseSensitive")]
        public bool IsCaseSensitive { get; set; }

        [DataMember(Name = "languages")]
        public List<string> Languages { get; set; }

        [DataMember(Name = "mandatoryFeatures")]
        public List<string> MandatoryFeatures { get; set; }

        [DataMember(Name = "prohibitedFeatures")]
        public List<string> ProhibitedFeatures { get; set; }
        /// <summary>
        /// Returns Id, which is null if no id was ever set.
        /// </summary>
        public override string ToString() => Id;
    }
}
