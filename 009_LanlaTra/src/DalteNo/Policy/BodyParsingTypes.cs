namespace DalteNo.Policy
{
    /// <summary>
    /// Provides string identifiers for body-parsing triggers used internally to mark body content with
    /// the given types that are submitted to TeamServer.
    /// </summary>
    public static class BodyParsingTypes
    {
        /// <summary>
        /// Values are sent to TeamServer as body-parsing markers, so they must stay stable; the
        /// constant names can change freely.
        /// </summary>
        public const string WEB_API_PARSING = "api-body-parsing-web-api";
        public const string WCF_API_PARSING = "api-body-parsing-wcf";
        public const string ASMX_API_PARSING = "api-body-parsing-asmx";
        public const string ASPNET_HTTPREQUEST_FILES_PARSING = "httprequest-files-parsing-aspnet";
        /// <summary>
        /// Web API file uploads use their own marker, separate from WEB_API_PARSING.
        /// </summary>
        public const string WEB_API_FILE_UPLOAD = "web-api-file-upload";
        public const string NET_CORE_SET_FORM = "net-core-read-form";
        /// <summary>
        /// Marks file names taken from a Content-Disposition header in .NET Core.
        /// </summary>
        public const string NET_CORE_CONTENT_DISPOSITION_FILENAME = "net-core-content-disposition-filename";
    }
}
