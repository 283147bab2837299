using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    ///<summary>LogLevel message definition class.</summary>
    [DataContract]
    public enum LogLevel
    {
        /// <summary>Disabled message definition value.</summary>
        DISABLED = 0,

        /// <summary>Error message definition value.</summary>
        ERROR = 1,

        /// <summary>Warning message definition value.</summary>
        WARN = 2,

        /// <summary>Info message definition value.</summary>
        INFO = 3,

        /// <summary>Debug message definition value.</summary>
        DEBUG = 4,

        /// <summary>Trace message definition value.</summary>
        TRACE = 5
    }
}
