using System.Collections.Generic;
using System.Runtime.Serialization;
using DalteNo.Utilities;
using ProtoBuf;


namespace DalteNo.TeamServerMessages
{
    /// <summary>
    /// Virtual patch definition. The headers, parameters and urls lists each hold match conditions,
    /// and any of them may be absent.
    /// </summary>
    [ProtoContract]
    [DataContract]
    public class VirtualPatch
    {
        private string name;
        private string uuid;
        private IList<VirtualPatchCondition> headers;
        private IList<VirtualPatchCondition> parameters;
        private IList<VirtualPatchCondition> urls;

        // Then name of the Virtual Patch
        [ProtoMember(1)]
        [DataMember (Name = "name")]
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        // The generated UUID for this virtual patch
        [ProtoMember(2)]
        [DataMember (Name = "uuid")]
        public string Uuid
        {
            get { return uuid; }
            set { uuid = value; }
        }

        // A list of header values if specified.
        [ProtoMember(3)]
        [DataMember(Name = "headers")]
        public IList<VirtualPatchCondition> Headers
        {
            get { return headers; }
            set { headers = value; }
        }

        // A list of parameters values if specified.
        [ProtoMember(4)]
        [DataMember(Name = "parameters")]
        public IList<VirtualPatchCondition> Parameters
        {
            get { return parameters; }
            set { parameters = value; }
        }

        // A list of url values if specified.
        [ProtoMember(5)]
        [DataMember(Name = "urls")]
        public IList<VirtualPatchCondition> Urls
        {
            get { return urls; }
            set { urls = value; }
        }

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

            VirtualPatch other = (VirtualPatch) obj;
            // Name, Uuid and all three condition lists must match. A patch with the same Uuid but
            // different conditions is therefore not equal.
            return Name == other.Name
                   && Uuid == other.Uuid
                   && CollectionUtil.IsSameList(Headers, other.Headers)
                   && CollectionUtil.IsSameList(Parameters, other.Parameters)
                   && CollectionUtil.IsSameList(Urls, other.Urls);
        }

        /// <summary>
        /// Hash is built from name and uuid, so equal patches land in the same hash bucket.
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
