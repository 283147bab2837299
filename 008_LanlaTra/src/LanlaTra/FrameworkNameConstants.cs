/*
 * Holds framework display names as const strings, including an Unknown entry.
 */
namespace LanlaTra
{
    public static class FrameworkNameConstants
    {
        /// <summary>
        /// Because these are const, assemblies that reference them keep the old text until they are
        /// recompiled, so a changed value does not reach them before that.
        /// </summary>
        public const string Unknown = "Unknown";
        public const string AspNetWebForms = "ASP.NET Web Forms";
        public const string AspNetWebPages = "ASP.NET Web Pages";
        public const string AspNetMvc = "ASP.NET MVC";
        public const string AspNetCoreMvc = "ASP.NET Core MVC";
        public const string AspNetCoreRazorPages = "ASP.NET Core Razor Pages";
        public const string AspNetWebApi = "ASP.NET Web Api";
        public const string WcfService = "WCF Service";
        public const string AsmxService = "ASMX Web Service";
        public const string GraphQL = "GraphQL.NET";
    }
}
