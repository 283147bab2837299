namespace LanlaTra.Instrumentation.Policy
{
    /// <summary>
    /// Body-parsing identifiers that are reported to the server, so the string values must not
    /// change.
    /// </summary>
    public static class BodyParsingTypes
    {
        /// <summary>
        /// Name used by full framework MVC for assess
        /// </summary>
        public const string MvcModelBinding = "asp-net-mvc-model-binding";

        /// <summary>
        /// Name used by .NET Core MVC for assess
        /// </summary>
        public const string MvcCoreSetBindingResult = "asp-net-core-mvc-set-binding-result";

        /// <summary>
        /// Name used by full framework WebAPI for assess
        /// </summary>
        public const string WebApiParsing = "api-body-parsing-web-api";

        /// <summary>
        /// Name used by full framework WCF for assess
        /// </summary>
        public const string WcfApiParsing = "api-body-parsing-wcf";

        /// <summary>
        /// Name used by full framework ASMX for assess
        /// </summary>
        public const string AsmxApiParsing = "api-body-parsing-asmx";

        /// <summary>
        /// Name used when we're using the fallback full framework 'is file upload' body-attach check
        /// </summary>
        public const string AspNetHttpRequestFilesParsing = "httprequest-files-parsing-aspnet";

        /// <summary>
        /// These have no doc comments; the name prefix tells which framework each one belongs to.
        /// </summary>
        public const string WebApiFileUpload = "web-api-file-upload";

        public const string NetCoreSetForm = "net-core-read-form";
        public const string NetCoreContentDispositionFileName = "net-core-content-disposition-filename";
        public const string GrpcNetCoreModelBinding = "grpc-net-core-model-binding-result";
    }
}
