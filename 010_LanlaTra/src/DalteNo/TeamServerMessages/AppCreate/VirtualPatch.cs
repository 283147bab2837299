using DalteNo.Utilities;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
    /// <summary>
    /// Virtual Patch
    /// </summary>
    [DataContract]
    public class VirtualPatch
    {
        /// <summary>
        /// The name of virtual patch
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// The virtual patch id
        /// </summary>
        [DataMember(Name = "uuid")]
        public string Uuid { get; set; }

        /// <summary>
        /// The conditions for HTTP request header
        /// </summary>
        [DataMember(Name = "headers")]
        public IList<VirtualPatchCondition> Headers { get; set; }

        /// <summary>
        /// the conditions for HTTP request parameter
        /// </summary>
        [DataMember(Name = "parameters")]
        public IList<VirtualPatchCondition> Parameters { get; set; }

        /// <summary>
        /// the conditions for HTTP request URL
        /// </summary>
        [DataMember(Name = "urls")]
        public IList<VirtualPatchCondition> Urls { get; set; }

        /// <summary>
        /// Patches are equal when name, uuid and all three condition lists match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            if (obj == this)
            {
                return true;
            }

            VirtualPatch that = (VirtualPatch)obj;

            // Each condition in the lists is compared by its own Equals, which checks name, value,
            // input type and evaluation type.
            return Name == that.Name
                   && Uuid == that.Uuid
                   && Headers.IsSameList(that.Headers)
                   && Parameters.IsSameList(that.Parameters)
                   && Urls.IsSameList(that.Urls);
        }

        /// <summary>
        /// Hash is built from name and uuid, so equal patches hash alike.
        /// </summary>
        public override int GetHashCode()
        {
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
