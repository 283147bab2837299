/*
 * Holds assembly simple names as const strings; as with any C# const, the values are copied into
 * each referencing assembly when it compiles.
 */
namespace LanlaTra
{
    public static class AssemblyNames
    {
        public const string MicrosoftAspNetCoreMvcCore = "Microsoft.AspNetCore.Mvc.Core";
        public const string SystemServiceModel = "System.ServiceModel";
        public const string SystemWeb = "System.Web";
        public const string SystemWebHttp = "System.Web.Http";
        public const string SystemWebMvc = "System.Web.Mvc";
        public const string SystemWebServices = "System.Web.Services";
    }
}
