/*
 * String constants naming .NET web frameworks and service kinds, plus an Unknown value.
 */
namespace LanlaTra.SensorConstants
{
    public static class FrameworkNames
    {
        /// <summary>
        /// The only value that does not name a framework.
        /// </summary>
        public const string Unknown = "Unknown";
        public const string AspNetWebForms = "ASP.NET Web Forms";
        public const string AspNetWebPages = "ASP.NET Web Pages";
        public const string AspNetMvc = "ASP.NET MVC";
        /// <summary>
        /// The ASP.NET Core names are kept apart from the classic ASP.NET MVC name.
        /// </summary>
        public const string AspNetCoreMvc = "ASP.NET Core MVC";
        public const string AspNetCoreRazorPages = "ASP.NET Core Razor Pages";
        public const string AspNetWebApi = "ASP.NET Web Api";
        public const string WcfService = "WCF Service";
        public const string AsmxService = "ASMX Web Service";
        public const string SignalR = "ASP.NET SignalR";
    }
}
