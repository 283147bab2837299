using System.Collections.Generic;
using System.Runtime.Serialization;


namespace DalteNo.TeamServerMessages.Protect
{
    /// <summary>
    /// One keyword rule entry; the JSON member "value" maps to KeywordWord.
    /// </summary>
    [DataContract]
    public class KeywordSearcher
    {
        [DataMember(Name = "id")]
        public string Id { get; set; } // unique Id of rule pattern.  this is used as a description of the rule name for logging

        [DataMember(Name = "description")]
        public string Description { get; set; } // descriptive test of rule violating patterns

        [DataMember(Name = "value")]
        public string KeywordWord { get; set; }

        [DataMember(Name = "score")]
        public ImpactScore Score { get; set; }

        [DataMember(Name = "caseSensitive")]
        public bool IsCaseSensitive { get; set; }

        /// <summary>
        /// Null when the member is absent from the message, since no default list is created here.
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
        /// Returns Id, which can be null if the message omitted it.
        /// </summary>
        public override string ToString()
        {
            return Id;
        }
    }
}
