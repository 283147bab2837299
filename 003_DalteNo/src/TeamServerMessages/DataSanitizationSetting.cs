/*
 * Holds a named keyword list for the team server, which can be serialized as a data contract (keys
 * "id" and "keywords") or as protobuf fields 1 and 2. Two instances are equal when they have the
 * same name and keywords.
 */
using System.Collections.Generic;
using System.Collections;
using ProtoBuf;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using DalteNo.Utilities;

namespace DalteNo.TeamServerMessages
{
    [DataContract]
    [ProtoContract]
    public class DataSanitizationSetting
    {
        [DataMember(Name = "id")]
        [ProtoMember(1)]
        public string Name { get; set; }

        [DataMember(Name = "keywords")]
        [ProtoMember(2)]
        public IList<string> Keywords { get; set; }

        public override bool Equals(object obj)
        {
            // The runtime types must match exactly, so a subclass instance never equals a base
            // instance even when every field is the same.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            if (obj == this)
            {
                return true;
            }

            DataSanitizationSetting setting = (DataSanitizationSetting)obj;

            return Name == setting.Name && CollectionUtil.IsSameList<string>(Keywords, setting.Keywords);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
