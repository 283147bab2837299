/*
 * Names the deployment environments a server can report; DEFAULT is value zero, so it is what an
 * unset field holds.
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
