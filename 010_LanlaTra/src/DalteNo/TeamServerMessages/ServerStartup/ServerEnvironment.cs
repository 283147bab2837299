/*
 * Server environment kinds, DEFAULT 0 through PRODUCTION 3, by listed order.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ServerStartup
{
    [DataContract]
    public enum ServerEnvironment
    {
        DEFAULT,
        DEVELOPMENT,
        QA,
        PRODUCTION
    }
}
