using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
    ///<summary>ServerEnvironment message definition class.</summary>
    [DataContract]
    public enum ServerEnvironment
    {
        /// <summary>Default message definition value.</summary>
        DEFAULT = 0,

        /// <summary>Development message definition value.</summary>
        DEVELOPMENT = 1,

        /// <summary>QA message definition value.</summary>
        QA = 2,

        /// <summary>Production message definition value.</summary>
        PRODUCTION = 3
    }
}
