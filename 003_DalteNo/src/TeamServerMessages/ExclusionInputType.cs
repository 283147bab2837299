using System.Runtime.Serialization;
using ProtoBuf;

namespace DalteNo.TeamServerMessages
{
    ///<summary>ExclusionInputType message definition class.</summary>
    [ProtoContract]
    [DataContract]
    public enum ExclusionInputType
    {
        /// <summary>Cookie message definition value.</summary>
        COOKIE = 0,

        /// <summary>Parameter message definition value.</summary>
        PARAMETER = 1,

        /// <summary>Header message definition value.</summary>
        HEADER = 2,

        /// <summary>Body message definition value.</summary>
        BODY = 3,

        /// <summary>Querystring message definition value.</summary>
        QUERYSTRING = 4,
    }
}
