namespace DalteNo.TeamServerMessages
{
    using System.Runtime.Serialization;
    using global::ProtoBuf;

    /// <summary>
    /// The ordinal goes over protobuf and the name over DataContract. QUERYSTRING is narrower than
    /// PARAMETER, because it covers only the query string part of the URL.
    /// </summary>
    [ProtoContract]
    [DataContract]
    public enum ExclusionInputType
    {
        /// <summary>
        /// Ignore input from cookies, i.e. ignore any data from a Cookie's name or value.
        /// </summary>
        COOKIE,

        /// <summary>
        /// Ignore input from parameters, i.e. ignore any data from a Parameter's name or value.
        /// </summary>
        PARAMETER,

        /// <summary>
        /// Ingnore input from the headers, i.e. ignore any data from a Header's name or value.
        /// </summary>
        HEADER,

        /// <summary>
        /// Ignore input from the request body, i.e. ignore any data from the body of POST and other request methods.
        /// </summary>
        BODY,

        /// <summary>
        /// Ignore input from the querystring, i.e. ignore any data from a Parameter's name or value in the querystring section of the url.
        /// </summary>
        QUERYSTRING
    }
}
