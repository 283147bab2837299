namespace LanlaTra.Model
{

    /// <summary>
    /// Keys under which detected framework versions are reported; they cannot be renamed.
    /// </summary>
    public static class AppFrameworkConstants
    {
        public const string Asmx = "detectedFrameworkAsmxVersion";
        public const string AspNetMvc = "detectedFrameworkAspNetMvcVersion";
        public const string AspNetWebForms = "detectedFrameworkAspNetWebFormsVersion";
        public const string AspNetWebPages = "detectedFrameworkAspNetWebPagesVersion";
        public const string WebApi = "detectedFrameworkWebApiVersion";
        public const string Wcf = "detectedFrameworkWcfVersion";
        public const string AspNetCoreMvc = "detectedFrameworkAspNetCoreMvcVersion";
        public const string AspNetCoreRazorPages = "detectedFrameworkAspNetCoreRazorPagesVersion";
        public const string Grpc = "detectedFrameworkGrpcVersion";
    }

    /// <summary>
    /// Unknown is first, so it is the default value.
    /// </summary>
    public enum AppFrameworkType
    {
        Unknown,
        Asmx,
        AspNetMvc,
        AspNetWebForms,
        AspNetWebPages,
        WebApi,
        Wcf,
        AspNetCoreMvc,
        AspNetCoreRazorPages,
        Grpc,
        /// <summary>
        /// AzureFunctions has no matching version key in AppFrameworkConstants.
        /// </summary>
        AzureFunctions,
    }

    // Used when detecting .NET Core vs .NET Framework since behavior differs
    public static class AssemblyNames
    {
        // Service assemblies

        // NOTE: originally (figured out from `dnspy`) this is System.ServiceModel constant
        // because System.ServiceModel isn't loaded unless a WCF service is used
        public const string SystemServiceModel          = "System.ServiceModel";                // WCF Services, common library name for checking route discovery

        /// <summary>
        /// Assembly names are compared by exact simple name.
        /// </summary>
        public const string SystemWeb                   = "System.Web";                         // ASP.NET WebForms
        public const string SystemWebHttp               = "System.Web.Http";                    // ASP.NET Web API
        public const string SystemWebMvc                = "System.Web.Mvc";                     // ASP.NET MVC
        public const string SystemWebServices           = "System.Web.Services";                // ASMX Web Services
        public const string SystemWebExtensions         = "System.Web.Extensions";              // Used to detect routes, for cross version compatibility
        public const string MicrosoftAspNetCoreMvcCore  = "Microsoft.AspNetCore.Mvc.Core";     // ASP.NET Core MVC
        public const string MicrosoftAspNetCoreRazorPages = "Microsoft.AspNetCore.Mvc.RazorPages";     // ASP.NET Core Razor Pages

        /// <summary>
        /// Used to detect Azure Functions hosting.
        /// </summary>
        public const string AzureWebJobHost             = "Microsoft.Azure.WebJobs.Host";

        /// <summary>
        /// Detecting gRPC goes through Grpc.Core.Api, the assembly shared by both runtimes.
        /// </summary>
        public const string GrpcAspNetCore              = "Grpc.Core.Api";                      // Grpc assembly (dotnet, .NET Core & Full Framework)
    }

    /// <summary>
    /// Source types for events are reported by name, so renaming one changes reported data.
    /// </summary>
    public enum EventSourceType
    {
        Unknown,
        Body,
        CanaryDatabase,
        Cookie,
        CookieKey,
        Header,
        HeaderKey,
        JmsMessage,
        JwsMessage,
        MatrixParameter,
        Multipart,
        MultipartContentData,
        MultipartFileName,
        MultipartFormData,
        MultipartHeader,
        MultipartHeaderKey,
        MultipartParameter,
        MultipartParameterKey,
        MultipartPartName,
        Other,
        Parameter,
        ParameterKey,
        PathParameter,
        Querystring,
        RabbitMqMessage,
        RmiMessage,
        RpcMessage,
        ServerVariable,
        SessionId,
        Socket,
        TaintedDatabase,
        Uri,
        WebserviceBody,
        WebserviceHeader,
        Websocket,
        BrokerMessage,
    }

    // Human readable strings for detected frameworks
    public static class FrameworkNameConstants
    {
        public const string Unknown = "Unknown";
        public const string AspNetWebForms = "ASP.NET Web Forms";
        public const string AspNetWebPages = "ASP.NET Web Pages";
        public const string AspNetMvc = "ASP.NET MVC";
        public const string AspNetCoreMvc = "ASP.NET Core MVC";
        public const string AspNetCoreRazorPages = "ASP.NET Core Razor Pages";
        public const string AspNetWebApi = "ASP.NET Web Api";
        public const string WcfService = "WCF Service";
        public const string AsmxService = "ASMX Web Service";
        /// <summary>
        /// GraphQL has no matching AppFrameworkType value.
        /// </summary>
        public const string GraphQL = "GraphQL.NET";
        public const string AzureFunctions = "Azure Functions";
        public const string Grpc = "gRPC";
    }
}
