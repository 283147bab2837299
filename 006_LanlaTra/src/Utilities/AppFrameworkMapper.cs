/*
 * Converts between framework display names and AppFrameworkType values in both directions. Names
 * are matched exactly and case-sensitively, and any unrecognised name, including null, maps to
 * Unknown. The reverse mapping is not a true inverse, so a round trip can change the value.
 */
using LanlaTra.Model;

namespace LanlaTra.Utilities
{
    public static class AppFrameworkMapper
    {
        public static AppFrameworkType MapFrameworkNameToType(string name)
        {
            switch (name)
            {
                case "ASP.NET Web Forms":
                    return AppFrameworkType.AspNetWebForms;
                case "ASP.NET MVC":
                    return AppFrameworkType.AspNetMvc;
                case "ASP.NET Web Pages":
                    return AppFrameworkType.AspNetWebPages;
                case "ASP.NET Web Api":
                    return AppFrameworkType.WebApi;
                // Both WCF spellings map to the same type, so only "WCF Service" can come back
                // from GetPlatformFromFramework.
                case "WCF Service":
                case "WCF (Service Host)":
                    return AppFrameworkType.Wcf;
                case "ASMX Web Service":
                    return AppFrameworkType.Asmx;
                case "ASP.NET SignalR":
                    return AppFrameworkType.SignalR;
                case "ASP.NET Core MVC":
                    return AppFrameworkType.AspNetCoreMvc;
                case "ASP.NET Core Razor Pages":
                    return AppFrameworkType.AspNetCoreRazorPages;
                default:
                    return AppFrameworkType.Unknown;
            }
        }

        /// <summary>
        /// A client supplied string is used as the route table -> platform.  This is the mapping.
        /// </summary>
        /// <param name="framework"></param>
        /// <returns></returns>
        public static string GetPlatformFromFramework(AppFrameworkType framework)
        {
            switch (framework)
            {
                // Web Pages shares the MVC platform string, so "ASP.NET Web Pages" mapped to a
                // type and back becomes "ASP.NET MVC".
                case AppFrameworkType.AspNetMvc:
                case AppFrameworkType.AspNetWebPages:
                    return "ASP.NET MVC";
                case AppFrameworkType.Asmx:
                    return "ASMX Web Service";
                case AppFrameworkType.Wcf:
                    return "WCF Service";
                case AppFrameworkType.AspNetWebForms:
                    return "ASP.NET Web Forms";
                case AppFrameworkType.WebApi:
                    return "ASP.NET Web Api";
                case AppFrameworkType.SignalR:
                    return "ASP.NET SignalR";
                case AppFrameworkType.AspNetCoreMvc:
                    return "ASP.NET Core MVC";
                case AppFrameworkType.AspNetCoreRazorPages:
                    return "ASP.NET Core Razor Pages";
                // Unknown, and any type without a case, returns null, so callers must handle a
                // missing platform.
                default:
                    return null;
            }
        }
    }
}
