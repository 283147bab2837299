using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ServerStartup
{
    /// <summary>
    /// Ordinals 0 to 5 line up with LoggingLevel.
    /// </summary>
    [DataContract]
    public enum TeamServerLogLevel
    {
        DISABLED, //0
        ERROR, //1
        WARN, //2
        INFO, //3
        DEBUG, //4
        TRACE //5
    }
}
