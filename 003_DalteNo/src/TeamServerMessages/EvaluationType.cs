using System.Runtime.Serialization;
using ProtoBuf;

namespace DalteNo.TeamServerMessages
{
    ///<summary>EvaluationType message definition class.</summary>
    [ProtoContract]
    [DataContract]
    public enum EvaluationType
    {
        /// <summary>Matches message definition value.</summary>
        MATCHES = 0,

        /// <summary>DoesntMatch message definition value.</summary>
        DOESNT_MATCH = 1,

        /// <summary>Contains message definition value.</summary>
        CONTAINS = 2,

        /// <summary>DoesntContain message definition value.</summary>
        DOESNT_CONTAIN = 3,

        /// <summary>Equals message definition value.</summary>
        EQUALS = 4,

        /// <summary>DoesntEquals message definition value.</summary>
        DOESNT_EQUALS = 5
    }
}
