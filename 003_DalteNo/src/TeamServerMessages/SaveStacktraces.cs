using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    ///<summary>SaveStacktraces message definition class.</summary>
    [DataContract]
    public enum SaveStacktraces
    {
        /// <summary>All message definition value.</summary>
        ALL = 0,

        /// <summary>Some message definition value.</summary>
        SOME = 1,

        /// <summary>No message definition value.</summary>
        NONE = 2
    }
}
