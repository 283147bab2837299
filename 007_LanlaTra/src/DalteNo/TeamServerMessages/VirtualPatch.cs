/*
 * Describes one virtual patch by name, uuid and three condition lists for headers, parameters and
 * URLs; equality checks all five members, while the hash uses only the name and uuid.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using DalteNo.Utilities;

namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Represents a virtual patch to send to Team Server on App Create.
    /// </summary>
    [DataContract]
    public class VirtualPatch
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "uuid")]
        public string Uuid { get; set; }

        [DataMember(Name = "headers")]
        public IList<VirtualPatchCondition> Headers { get; set; }

        [DataMember(Name = "parameters")]
        public IList<VirtualPatchCondition> Parameters { get; set; }

        [DataMember(Name = "urls")]
        public IList<VirtualPatchCondition> Urls { get; set; }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            if (obj is null || this.GetType() != obj.GetType())
            {
                return false;
            }

            if (ReferenceEquals(obj, this))
            {
                return true;
            }

            var test = (VirtualPatch)obj;
            // Name and Uuid are compared as strings by value before the three condition lists are
            // matched through CollectionUtil.IsSameList.
            return Name == test.Name
                && Uuid == test.Uuid
                && CollectionUtil.IsSameList(Headers, test.Headers)
                && CollectionUtil.IsSameList(Parameters, test.Parameters)
                && CollectionUtil.IsSameList(Urls, test.Urls);
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // unchecked lets the multiplications wrap on overflow instead of throwing, even in a
            // checked build.
            unchecked
            {
                // The hash uses only Name and Uuid, which Equals also requires to match, so equal
                // patches get equal hashes; when both are null the result is 17*31*31 = 16337.
                int hash = 17;
                hash = hash * 31 + (Name?.GetHashCode() ?? 0);
                hash = hash * 31 + (Uuid?.GetHashCode() ?? 0);
                return hash;
            }
        }
    }
}
