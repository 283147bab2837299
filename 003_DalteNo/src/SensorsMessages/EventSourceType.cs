using ProtoBuf;

namespace DalteNo.SensorsMessages
{
    ///<summary>EventSourceMessage source type definition class.</summary>
    [ProtoContract]
    public enum EventSourceType
    {
        /// <summary>Unknown message definition value.</summary>
        Unknown = 0,

        /// <summary>Body message definition value.</summary>
        Body = 1,

        /// <summary>CanaryDatabase message definition value.</summary>
        CanaryDatabase = 2,

        /// <summary>Cookie message definition value.</summary>
        Cookie = 3,

        /// <summary>CookieKey message definition value.</summary>
        CookieKey = 4,

        /// <summary>Header message definition value.</summary>
        Header = 5,

        /// <summary>HeaderKey message definition value.</summary>
        HeaderKey = 6,

        /// <summary>JmsMessage message definition value.</summary>
        JmsMessage = 7,

        /// <summary>JwsMessage message definition value.</summary>
        JwsMessage = 8,

        /// <summary>MatrixParameter message definition value.</summary>
        MatrixParameter = 9,

        /// <summary>Multipart message definition value.</summary>
        Multipart = 10,

        /// <summary>MultipartContentData message definition value.</summary>
        MultipartContentData = 11,

        /// <summary>MultipartFileName message definition value.</summary>
        MultipartFileName = 12,

        /// <summary>MultipartFormData message definition value.</summary>
        MultipartFormData = 13,

        /// <summary>MultipartHeader message definition value.</summary>
        MultipartHeader = 14,

        /// <summary>MultipartHeaderKey message definition value.</summary>
        MultipartHeaderKey = 15,

        /// <summary>MultipartParameter message definition value.</summary>
        MultipartParameter = 16,

        /// <summary>MultipartParameterKey message definition value.</summary>
        MultipartParameterKey = 17,

        /// <summary>MultipartPartName message definition value.</summary>
        MultipartPartName = 18,

        /// <summary>Other message definition value.</summary>
        Other = 19,

        /// <summary>Parameter message definition value.</summary>
        Parameter = 20,

        /// <summary>ParameterKey message definition value.</summary>
        ParameterKey = 21,

        /// <summary>PathParameter message definition value.</summary>
        PathParameter = 22,

        /// <summary>Querystring message definition value.</summary>
        Querystring = 23,

        /// <summary>RabbitMqMessage message definition value.</summary>
        RabbitMqMessage = 24,

        /// <summary>RmiMessage message definition value.</summary>
        RmiMessage = 25,

        /// <summary>RpcMessage message definition value.</summary>
        RpcMessage = 26,

        /// <summary>ServerVariable message definition value.</summary>
        ServerVariable = 27,

        /// <summary>SessionId message definition value.</summary>
        SessionId = 28,

        /// <summary>Socket message definition value.</summary>
        Socket = 29,

        /// <summary>TaintedDatabase message definition value.</summary>
        TaintedDatabase = 30,

        /// <summary>Uri message definition value.</summary>
        Uri = 31,

        /// <summary>WebserviceBody message definition value.</summary>
        WebserviceBody = 32,

        /// <summary>WebserviceHeader message definition value.</summary>
        WebserviceHeader = 33,

        /// <summary>Websocket message definition value.</summary>
        Websocket = 34
    }
}
