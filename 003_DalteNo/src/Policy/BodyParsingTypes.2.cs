namespace DalteNo.Policy
{
    /// <summary>
    /// Constants for body parsing types
    /// </summary>
    public static class BodyParsingTypes
    {
        /// <summary>
        /// Type associated with the web api body-parsing rule. Used when a body is deserialized into a <see cref="System.Net.Http.HttpRequestMessage"/>
        /// </summary>
        public const string WEB_API_PARSING = "api-body-parsing-web-api";

        /// <summary>
        /// Type associated with the web wcf body-parsing rule. Used when a body is deserialized into a <see cref="System.ServiceModel.ChannelFactory"/>
        /// </summary>
        public const string WCF_API_PARSING = "api-body-parsing-wcf";

        /// <summary>
        /// Type associated with the web asmx body-parsing rule. Used when a body is deserialized into a <see cref="SoapFormatter"/>
        /// </summary>
        public const string ASMX_API_PARSING = "api-body-parsing-asmx";

        /// <summary>
        /// Type associated with the body-parsing rule. Used when a body is deserialized into a <see cref="System.Net.Http.HttpRequestMessage"/>
        /// </summary>
        public const string ASPNET_HTTPREQUEST_FILES_PARSING = "httprequest-files-parsing-aspnet";

        /// <summary>
        /// Type associated with the file-upload rule. Used when a file is uploaded with web api
        /// </summary>
        public const string WEB_API_FILE_UPLOAD = "web-api-file-upload";

        /// <summary>
        /// Type associated with the body-parsing rule. Used when a body is read in any ASP NET Core request
        /// </summary>
        public const string NET_CORE_SET_FORM = "net-core-read-form";

        /// <summary>
        /// Type associated with the file-upload rule. Used when a file is uploaded in and ASP NET Core request and the content disposition header is parsed
        /// </summary>
        public const string NET_CORE_CONTENT_DISPOSITION_FILENAME = "net-core-content-disposition-filename";
    }
}
