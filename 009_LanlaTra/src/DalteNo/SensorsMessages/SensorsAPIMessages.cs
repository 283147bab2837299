/*
 * Protobuf contract enums for sensor messages, describing where an event's input came from and the
 * reporting status of an application.
 */
using ProtoBuf;
using System;
using System.ServiceProcess;

namespace DalteNo.SensorsMessages
{
    /// <summary>
    /// Values run from 0 to 34 with no gaps, and the members after Unknown are numbered in
    /// alphabetical order. Protobuf writes enums by number, so a new source needs a new value at
    /// the end rather than an insertion that would renumber existing members.
    /// </summary>
    [ProtoContract]
    public enum EventSourceType
    {
        Unknown = 0,

        Body = 1,

        CanaryDatabase = 2,

        Cookie = 3,

        CookieKey = 4,

        Header = 5,

        HeaderKey = 6,

        JmsMessage = 7,

        JwsMessage = 8,

        MatrixParameter = 9,

        Multipart = 10,

        MultipartContentData = 11,

        MultipartFileName = 12,

        MultipartFormData = 13,

        MultipartHeader = 14,

        MultipartHeaderKey = 15,

        MultipartParameter = 16,

        MultipartParameterKey = 17,

        MultipartPartName = 18,

        Other = 19,

        Parameter = 20,

        ParameterKey = 21,

        PathParameter = 22,

        Querystring = 23,

        RabbitMqMessage = 24,

        RmiMessage = 25,

        RpcMessage = 26,

        ServerVariable = 27,

        SessionId = 28,

        Socket = 29,

        TaintedDatabase = 30,

        Uri = 31,

        WebserviceBody = 32,

        WebserviceHeader = 33,

        Websocket = 34
    }

    /// <summary>
    /// Status codes run from 0 to 5. Unreported is the zero default, so a status that was never set
    /// reads as unreported.
    /// </summary>
    [ProtoContract]
    public enum ApplicationStatus
    {
        Unreported = 0,
        Archived = 1,
        AppCreateFailed = 2,
        ServerStartFailed = 3,
        MetadataError = 4,
        ShouldBeAnalyzed = 5
    }
}
