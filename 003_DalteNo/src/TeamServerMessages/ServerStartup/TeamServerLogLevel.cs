/*
 * Log verbosity levels in declaration order, from DISABLED (zero) up to TRACE (five), so a higher
 * value means more output.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ServerStartup
{
    [DataContract]
    public enum TeamServerLogLevel
    {
        DISABLED,
        ERROR,
        WARN,
        INFO,
        DEBUG,
        TRACE
    }
}
