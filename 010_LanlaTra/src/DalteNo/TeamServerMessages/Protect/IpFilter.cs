/*
 * Describes one IP filter entry with an id, expiry, address, name and uuid; ProtectFeatures keeps
 * separate deny and allow lists of these.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.Protect
{
    [DataContract]
    public class IPFilter
    {
        [DataMember(Name = "id")]
        public long Id { get; set; }

        [DataMember(Name = "expires")]
        public long Expires { get; set; }

        [DataMember(Name = "ip")]
        public string IP { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "uuid")]
        public string Uuid { get; set; }

        /// <summary>
        /// Equality requires the same runtime type and a match on all five properties. Two entries
        /// that differ only in Expires or Uuid are distinct. Strings compare by ordinal value
        /// through ==, so two null names match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (GetType() != obj.GetType()) return false;
            IPFilter other = (IPFilter) obj;
            return Id == other.Id
                   && Expires == other.Expires
                   && IP == other.IP
                   && Name == other.Name
                   && Uuid == other.Uuid;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
