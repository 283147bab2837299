using System.Runtime.Serialization;
using ProtoBuf;

namespace DalteNo.TeamServerMessages
{
    ///<summary>ConditionInputType message definition class.</summary>
    [ProtoContract]
    [DataContract]
    public enum ConditionInputType
    {
        /// <summary>UserAgent message definition value.</summary>
        USERAGENT = 0,

        /// <summary>Referer message definition value.</summary>
        REFERER = 1,

        /// <summary>Url message definition value.</summary>
        URL = 2,

        /// <summary>Parameter message definition value.</summary>
        PARAMETER = 3,

        /// <summary>Header message definition value.</summary>
        HEADER = 4,

        /// <summary>Code message definition value.</summary>
        CODE = 5
    }
}
