namespace DalteNo.TeamServerMessages
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Event names for the findings that are sent down the wire.
    /// </summary>
    [DataContract]
    public enum UserInputType
    {
        /// <summary>
        /// DataContract exchanges these by name, so keep the names stable.
        /// </summary>
        BODY,
        COOKIE_NAME,
        COOKIE_VALUE,
        HEADER,
        PARAMETER_NAME,
        PARAMETER_VALUE,
        QUERYSTRING,
        URI,
        SOCKET,
        JSON_VALUE,
        JSON_ARRAYED_VALUE,
        MULTIPART_CONTENT_TYPE,
        MULTIPART_VALUE,
        MULTIPART_FIELD_NAME,
        MULTIPART_NAME,
        XML_VALUE,
        DWR_VALUE,
        UNKNOWN,
        METHOD,
        REQUEST
    }
}
