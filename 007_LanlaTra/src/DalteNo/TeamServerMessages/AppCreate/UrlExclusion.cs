/*
 * Extends RuleExclusion with a URL list and a matching strategy, and InputExclusion builds on it
 * in turn. Equality adds both fields after the base checks, and the text form appends them to the
 * base text.
 */
namespace DalteNo.TeamServerMessages.AppCreate
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using DalteNo.Utilities;

    [DataContract]
    public class UrlExclusion : RuleExclusion
    {
        [DataMember(Name = "urls")] public List<string> Urls { get; set; }

        [DataMember(Name = "matchStrategy")] public UrlMatchingStrategy MatchStrategy { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (GetType() != obj.GetType()) return false;
            UrlExclusion other = (UrlExclusion)obj;
            return base.Equals(obj) &&
                   CollectionUtil.IsSameList(Urls, other.Urls) &&
                   MatchStrategy == other.MatchStrategy;
        }

        public override int GetHashCode()
        {
            // This uses RuleExclusion's hash, which depends only on Name.
            return base.GetHashCode();
        }

        public override string ToString()
        {
            var fmt = "{0}, MatchStrategy: {1}, Urls: {2}";
            var baseStr = base.ToString();
            var strategy = MatchStrategy.ToString();
            // A null list and an empty list both render as <NONE>, so the text form cannot tell
            // them apart.
            var urls = Urls != null && Urls.Count > 0 ? string.Join(", ", Urls) : "<NONE>";
            return string.Format(fmt, baseStr, strategy, urls);
        }
    }
}
