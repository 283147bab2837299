/*
 * Validator entry whose equality and hash rest only on Api, so Rules does not affect either.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ServerStartup
{
    [DataContract]
    public class Validator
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
            // The cast makes overload resolution pick the protected Equals(Validator) overload, so
            // this call does not recurse into itself.
            return Equals((Validator) obj);
        }

        /// <summary>
        /// This overload performs no null check, so it relies on callers such as the public Equals
        /// having ruled null out already.
        /// </summary>
        protected bool Equals(Validator other)
        {
            return Api == other.Api;
        }

        public override int GetHashCode()
        {
            if (Api == null) return 0;
            return Api.GetHashCode();
        }
    }
}
