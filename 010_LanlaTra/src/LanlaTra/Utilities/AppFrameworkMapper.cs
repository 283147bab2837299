using LanlaTra.Model;

namespace LanlaTra.Utilities
{
    /// <summary>
    /// Maps the friendly name coming from TeamServer to the types required by the agent.
    /// </summary>
    public static class AppFrameworkMapper
    {

        /// <summary>
        /// Maps the name of the framework to the type associated with it. If not found, will return Unknown.
        /// </summary>
        /// <param name="name">the name of the framework</param>
        /// <returns>AppType or Unknown</returns>
        public static AppFrameworkType MapFrameworkNameToType(string name) => name switch
        {
            "ASP.NET Web Forms" => AppFrameworkType.AspNetWebForms,
            "ASP.NET MVC" => AppFrameworkType.AspNetMvc,
            "ASP.NET Web Pages" => AppFrameworkType.AspNetWebPages,
            "ASP.NET Web Api" => AppFrameworkType.WebApi,
            "WCF Service" => AppFrameworkType.Wcf,
            "WCF (Service Host)" => AppFrameworkType.Wcf,
            "ASMX Web Service" => AppFrameworkType.Asmx,
            "ASP.NET Core MVC" => AppFrameworkType.AspNetCoreMvc,
            "ASP.NET Core Razor Pages" => AppFrameworkType.AspNetCoreRazorPages,
            "Azure Functions" => AppFrameworkType.AzureFunctions,
            "gRPC" => AppFrameworkType.Grpc,
            _ => AppFrameworkType.Unknown,
        };

        /// <summary>
        /// Maps the framework to a more friendly "platform" name for user display.
        /// </summary>
        /// <param name="framework">the app type</param>
        /// <returns>the friendly platform name</returns>
        public static string GetPlatformFromFramework(AppFrameworkType framework) => framework switch
        {
            AppFrameworkType.WebApi => "ASP.NET Web Api",
            AppFrameworkType.AspNetWebPages => "ASP.NET MVC",
            AppFrameworkType.AspNetMvc => "ASP.NET MVC",
            AppFrameworkType.Wcf => "WCF Service",
            AppFrameworkType.AspNetWebForms => "ASP.NET Web Forms",
            AppFrameworkType.Asmx => "ASMX Web Service",
            AppFrameworkType.AspNetCoreMvc => "ASP.NET Core MVC",
            AppFrameworkType.AspNetCoreRazorPages => "ASP.NET Core Razor Pages",
            AppFrameworkType.AzureFunctions => "Azure Functions",
            _ => null,
        };
    }
}
