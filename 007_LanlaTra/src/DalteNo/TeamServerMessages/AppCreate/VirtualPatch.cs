/*
 * Describes a virtual patch by name and uuid, with lists of header, parameter and URL
 * VirtualPatchCondition entries. Equals compares the two strings and all three lists through
 * CollectionUtil.IsSameList.
 */
namespace DalteNo.TeamServerMessages.AppCreate
{
    using System.Collections.Generic;

    using System.Runtime.Serialization;

    using DalteNo.Utilities;

    [DataContract]
    public class VirtualPatch
    {
        [DataMember(Name = "name")] public string Name { get; set; }

        [DataMember(Name = "uuid")] public string Uuid { get; set; }

        [DataMember(Name = "headers")] public IList<VirtualPatchCondition> Headers { get; set; }

        [DataMember(Name = "parameters")] public IList<VirtualPatchCondition> Parameters { get; set; }

        [DataMember(Name = "urls")] public IList<VirtualPatchCondition> Urls { get; set; }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (GetType() != obj.GetType()) return false;
            VirtualPatch other = (VirtualPatch)obj;
            return Name == other.Name &&
                   Uuid == other.Uuid &&
                   CollectionUtil.IsSameList(Headers, other.Headers) &&
                   CollectionUtil.IsSameList(Parameters, other.Parameters) &&
                   CollectionUtil.IsSameList(Urls, other.Urls);
        }

        public override int GetHashCode()
        {
            // The hash covers only Name and Uuid, which Equals also requires to match, so equal
            // patches hash alike; unchecked lets overflow wrap. With both null the steps give
            // 17*31 = 527, then 527*31 = 16337.
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + (Name?.GetHashCode() ?? 0);
                hash = hash * 31 + (Uuid?.GetHashCode() ?? 0);
                return hash;
            }
        }
    }
}
