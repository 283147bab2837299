/*
 * Sanitizer entry: an API name and its rule list. Identity rests on Api alone, so two entries with
 * the same Api but different rules are equal and share a hash code. A null Api hashes to 0 and
 * equals another null Api.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ServerStartup
{
    [DataContract]
    public class Sanitizer
    {
        [DataMember(Name = "api")]
        public string Api { get; set; }

        [DataMember(Name = "rules")]
        public List<string> Rules { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (GetType() != obj.GetType()) return false;
            var that = (Sanitizer) obj;
            return Api == that.Api;
        }

        public override int GetHashCode()
        {
            if (Api == null) return 0;
            return Api.GetHashCode();
        }
    }
}
