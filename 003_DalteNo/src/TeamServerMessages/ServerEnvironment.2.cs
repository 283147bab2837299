/*
 * Deployment environment of a server, with DEFAULT at zero and so the enum's default value.
 */
namespace DalteNo.TeamServerMessages
{
    using global::ProtoBuf;
    using System.Runtime.Serialization;

    [DataContract]
    public enum ServerEnvironment
    {
        DEFAULT,

        DEVELOPMENT,

        QA,

        PRODUCTION
    }
}
