/*
 * Identifies an attack source by IP and X-Forwarded-For strings with value equality, so equal
 * strings mean equal instances and equal hashes.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ApplicationActivity;

[DataContract]
public class AttackerSource
{
    [DataMember(Name = "ip")]
    public string IP { get; set; }

    [DataMember(Name = "xForwardedFor")]
    public string XForwardedFor { get; set; }

    protected bool Equals(AttackerSource other)
    {
        return IP == other.IP && XForwardedFor == other.XForwardedFor;
    }

    public override bool Equals(object obj)
    {
        if(ReferenceEquals(null, obj))
        {
            return false;
        }

        if(ReferenceEquals(this, obj))
        {
            return true;
        }

        // Requires the exact runtime type, so a subclass never equals a base instance.
        if(obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((AttackerSource)obj);
    }

    public override int GetHashCode()
    {
        unchecked
        {
            // Null fields count as 0, and unchecked lets the multiply by 397 wrap rather than
            // throw.
            return ((IP is not null ? IP.GetHashCode() : 0) * 397) ^ (XForwardedFor is not null ? XForwardedFor.GetHashCode() : 0);
        }
    }
}
