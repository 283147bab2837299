using System.Runtime.Serialization;
using ProtoBuf;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// IP filter definition as returned from TS.
    /// </summary>
    [ProtoContract, DataContract]
    public class IPFilter
    {
        /// <summary>
        /// Unique identifier.
        /// </summary>
        [DataMember(Name = "id"), ProtoMember(1)]
        public long Id { get; set; }

        /// <summary>
        /// Expiration date in Unix milliseconds.
        /// </summary>
        [DataMember(Name = "expires"), ProtoMember(2)]
        public long Expires { get; set; }

        /// <summary>
        /// IP address (string). Both IPv4 and IPv6 and supported.
        /// </summary>
        [DataMember(Name = "ip"), ProtoMember(3)]
        public string IP { get; set; }

        /// <summary>
        /// Optional. An arbitrary name given to this filter. Defaults to an empty string.
        /// </summary>
        [DataMember(Name = "name"), ProtoMember(4)]
        public string Name { get; set; }

        /// <summary>
        /// Optional. A unique identifier for this IP address and instance. Allows 1 instance of an
        /// agent to not block requests from other instances.
        /// </summary>
        [DataMember(Name = "uuid"), ProtoMember(5)]
        public string Uuid { get; set; }

        /// <summary>
        /// Two filters are equal only when all five fields match, including Expires, so a renewed
        /// block with a new expiry counts as a different filter.
        /// </summary>
        public override bool Equals(object obj)
        {
            // Exact type match, so a subclass instance never equals a base IPFilter even with the
            // same fields.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            if (ReferenceEquals(obj, this))
            {
                return true;
            }

            // The cast cannot fail because the type check above already ruled out other types.
            var ipFilter = (IPFilter)obj;

            return Id == ipFilter.Id &&
                   Expires == ipFilter.Expires &&
                   IP == ipFilter.IP &&
                   Name == ipFilter.Name &&
                   Uuid == ipFilter.Uuid;
        }

        /// <summary>
        /// This keeps the reference-based hash, so two equal filters can hash differently.
        /// Hash-based collections will not treat them as the same entry.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
