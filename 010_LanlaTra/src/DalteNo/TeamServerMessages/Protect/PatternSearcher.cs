using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Protect
{
    /// <summary>
    /// One pattern rule entry; the JSON member "value" maps to Pattern.
    /// </summary>
    [DataContract]
    public class PatternSearcher
    {

        [DataMember(Name = "id")]
        public string Id { get; set; } // unique Id of rule pattern.  this is used as a description of the rule name for logging

        [DataMember(Name = "description")]
        public string Description { get; set; } // descriptive test of rule violating patterns

        [DataMember(Name = "score")]
        public ImpactScore Score { get; set; }

        [DataMember(Name = "value")]
        public string Pattern { get; set; }

        [DataMember(Name = "caseSensitive")]
        public bool IsCaseSensitive { get; set; }

        /// <summary>
        /// Null when the member is absent; no default list here.
        /// </summary>
        [DataMember(Name = "languages")]
        public List<string> Languages { get; set; } // list of language restrictions this scanner must pass

        [DataMember(Name = "mandatoryFeatures")]
        public List<string> MandatoryFeatures { get; set; } // list of mandatory tags this rule must contain to be evaluated.  i.e. Servlet

        /// <summary>
        /// Null when absent; no default list is created.
        /// </summary>
        [DataMember(Name = "prohibitedFeatures")]
        public List<string> ProhibitedFeatures { get; set; }

        /// <summary>
        /// Returns Id, which may be null.
        /// </summary>
        public override string ToString()
        {
            return Id;
        }
    }
}
