/*
 * Reads IIS server variables for a request. It prefers the non-public FetchServerVariable method
 * of HttpRequest, which the static constructor binds once through reflection, and it falls back to
 * the public ServerVariables collection when that method cannot be found or bound.
 */
using System.Reflection;
using System.Web;
using DalteNo.Logs;

namespace LanlaTraNetFramework.Sensors.Utilities
{
    internal static class ServerVariableUtil
    {
        private delegate string FetchServerVariable(HttpRequest thisReq, string keyName);
        private static readonly FetchServerVariable PrivateHttpRequestFetchServerVariable;

        static ServerVariableUtil()
        {
            var FetchServerVariableRef = typeof(HttpRequest).GetMethod("FetchServerVariable", BindingFlags.Instance | BindingFlags.NonPublic);
            if (FetchServerVariableRef == null)
            {
                Logging.LogWarning("Unable to discover System.HttpRequest.FetchServerVariable. The agent will default to pulling from HttpRequest.ServerVariables - this could cause issues with .NET Framework modules.");
                return;
            }

            // The delegate's first parameter takes the HttpRequest instance, so one delegate
            // serves every request.
            PrivateHttpRequestFetchServerVariable = System.Delegate.CreateDelegate(typeof(FetchServerVariable), FetchServerVariableRef) as FetchServerVariable;
            if (PrivateHttpRequestFetchServerVariable == null)
            {
                Logging.LogWarning("Unable to create delegate for System.HttpRequest.FetchServerVariable. The agent will default to pulling from HttpRequest.ServerVariables - this could cause issues with .NET Framework modules.");
                return;
            }

            Logging.LogDebug(() => "Successfully discovered and created delegate for System.HttpRequest.FetchServerVariable to wrap ServerVariables.");
        }

        /// <summary>
        /// A null key throws. A variable that is absent gives "" rather than null on both paths.
        /// </summary>
        public static string GetTelrarioSafeServerVariable(this HttpRequest request, string key)
        {
            if (key == null)
                throw new System.ArgumentNullException("GetTelrarioSafeServerVariable called with null key.");

            if (PrivateHttpRequestFetchServerVariable != null)
                return PrivateHttpRequestFetchServerVariable(request, key) ?? "";

            return request.ServerVariables[key] ?? "";
        }
    }
}
