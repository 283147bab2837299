using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    ///<summary>Operation message definition class.</summary>
    [DataContract]
    public enum Operation
    {
        /// <summary>NOOP message definition value.</summary>
        NOOP = 0,

        /// <summary>Disable message definition value.</summary>
        DISABLE = 1
    }
}
