/*
 * One IP filter entry with an id, an expiry, an address, a name and a uuid. ProtectFeatures keeps
 * separate denylist and allowlist collections of these. Equals compares all five fields by value.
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
        /// Checks run in order: the same runtime type, then the reference shortcut, then each
        /// field. For example, two filters that differ only in Expires are unequal. String fields
        /// compare ordinally, with null equal to null.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            // If passed parameter is the same as this object
            if (ReferenceEquals(obj, this))
            {
                return true;
            }

            var objAsIPFilter = (IPFilter)obj;

            if (Id != objAsIPFilter.Id)
            {
                return false;
            }

            if (Expires != objAsIPFilter.Expires)
            {
                return false;
            }

            if (IP != objAsIPFilter.IP)
            {
                return false;
            }

            if (Name != objAsIPFilter.Name)
            {
                return false;
            }

            if (Uuid != objAsIPFilter.Uuid)
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
