/*
 * Kebab-case identifiers for request body parsing kinds. They cover ASP.NET MVC and Core model
 * binding, Web API, WCF and ASMX parsing, file uploads, form reads, content-disposition file
 * names, and gRPC binding.
 */
namespace LanlaTra.Instrumentation.Policy
{
    /// <summary>
    /// The identifiers of the body parsing types.
    /// </summary>
    public static class BodyParsingTypes
    {
        public const string MvcModelBinding = "asp-net-mvc-model-binding";

        public const string MvcCoreSetBindingResult = "asp-net-core-mvc-set-binding-result";

        /// <summary>
        /// The three api-body-parsing values share a prefix and differ only in their framework
        /// suffix.
        /// </summary>
        public const string WebApiParsing = "api-body-parsing-web-api";

        public const string WcfApiParsing = "api-body-parsing-wcf";

        public const string AsmxApiParsing = "api-body-parsing-asmx";

        public const string AspNetHttpRequestFilesParsing = "httprequest-files-parsing-aspnet";

        public const string WebApiFileUpload = "web-api-file-upload";

        public const string NetCoreSetForm = "net-core-read-form";

        public const string NetCoreContentDispositionFileName = "net-core-content-disposition-filename";

        public const string GrpcNetCoreModelBinding = "grpc-net-core-model-binding-result";
    }
}
