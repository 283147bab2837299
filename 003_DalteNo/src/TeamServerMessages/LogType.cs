using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    ///<summary>LogType message definition class.</summary>
    [DataContract]
    public enum LogType
    {
        /// <summary>Audit message definition value.</summary>
        AUDIT = 0,

        /// <summary>Error message definition value.</summary>
        ERROR = 1,

        /// <summary>Security message definition value.</summary>
        SECURITY = 2
    }
}
