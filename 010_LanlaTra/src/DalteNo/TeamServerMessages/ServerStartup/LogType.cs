/*
 * Log kinds numbered 0 to 2: audit, error and security.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ServerStartup
{
    [DataContract]
    public enum LogType
    {
        AUDIT = 0,

        ERROR = 1,

        SECURITY = 2
    }
}
