/*
 * String identifiers for body-parsing events. As const fields they are inlined into compiled
 * callers, so changing a value needs those callers rebuilt.
 */
namespace DalteNo.Policy
{
    /// <summary>
    /// Post parsing events known to the agent
    /// </summary>
    public static class BodyParsingTypes
    {
        public const string WEB_API_PARSING = "api-body-parsing-web-api";
        public const string WCF_API_PARSING = "api-body-parsing-wcf";
        public const string ASMX_API_PARSING = "api-body-parsing-asmx";
        /// <summary>
        /// From here on, values lack the api-body-parsing prefix, so callers must match whole
        /// strings.
        /// </summary>
        public const string ASPNET_HTTPREQUEST_FILES_PARSING = "httprequest-files-parsing-aspnet";
        public const string WEB_API_FILE_UPLOAD = "web-api-file-upload";
        public const string NET_CORE_SET_FORM = "net-core-read-form";
        public const string NET_CORE_CONTENT_DISPOSITION_FILENAME = "net-core-content-disposition-filename";
    }
}
