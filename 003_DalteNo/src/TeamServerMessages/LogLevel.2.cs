/*
 * Data-contract log levels, DISABLED as zero and then ERROR through TRACE in rising values.
 */
namespace DalteNo.TeamServerMessages
{
    using System.Runtime.Serialization;

    /// <summary>
    /// The log level.
    /// </summary>
    [DataContract]
    public enum LogLevel
    {
        DISABLED,

        ERROR,

        WARN,

        INFO,

        DEBUG,

        TRACE
    }
}
