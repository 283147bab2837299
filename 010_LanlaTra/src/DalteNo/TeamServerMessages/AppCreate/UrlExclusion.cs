/*
 * URL exclusion data contract that adds a URL list and a match strategy to the rule exclusion
 * fields; InputExclusion extends it and calls its Equals, hash and ToString.
 */
using DalteNo.Utilities;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
    /// <summary>
    /// Exclude URLs from a particular protection or assessment rule
    /// </summary>
    [DataContract]
    public class UrlExclusion : RuleExclusion
    {
        /// <summary>
        /// The set of urls 
        /// </summary>
        [DataMember(Name = "urls")]
        public List<string> Urls { get; set; }

        /// <summary>
        /// How the server processed the URL exclusion
        /// </summary>
        [DataMember(Name = "matchStrategy")]
        public UrlMatchingStrategy MatchStrategy { get; set; }

        public override bool Equals(object obj)
        {
            // Comparing GetType keeps a derived InputExclusion from equalling a UrlExclusion even
            // when their shared fields agree.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            if (obj == this)
            {
                return true;
            }

            UrlExclusion that = (UrlExclusion)obj;

            return base.Equals(obj) && (Urls.IsSameList(that.Urls) && (MatchStrategy == that.MatchStrategy));
        }

        public override int GetHashCode()
        {
            // RuleExclusion hashes Name only; since Equals requires equal names, equal exclusions
            // still hash alike.
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("{0}, MatchStrategy: {1}, Urls: {2}", base.ToString(), MatchStrategy, (Urls != null && Urls.Count > 0) ? string.Join(", ", Urls) : "<NONE>");
        }
    }
}
