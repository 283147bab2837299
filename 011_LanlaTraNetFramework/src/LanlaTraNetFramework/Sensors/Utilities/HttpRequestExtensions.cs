using System;
using System.Reflection;
using System.Web;
using DalteNo.Logs;

namespace LanlaTraNetFramework.Sensors.Utilities
{
    /// <summary>
    /// Reads server variables without the request validation that the ServerVariables getter
    /// performs.
    /// </summary>
    internal static class HttpRequestExtensions
    {
        private delegate string FetchServerVariableDelegate(HttpRequest request, string szVar);

        private static readonly FetchServerVariableDelegate fetchServerVariableDel;
        
        /// <summary>
        /// If the non-public method is absent or binding fails, the delegate stays null and every
        /// call falls back to ServerVariables.
        /// </summary>
        static HttpRequestExtensions()
        {
            var fetchServerVariableMethodInfo = typeof(HttpRequest).GetMethod("FetchServerVariable", BindingFlags.Instance | BindingFlags.NonPublic);
            if (fetchServerVariableMethodInfo == null)
            {
                Logging.LogWarning("Unable to discover System.HttpRequest.FetchServerVariable. The agent will default to pulling from HttpRequest.ServerVariables - this could cause issues with .NET Framework modules.");
                return;
            }

            // Create an open delegate to an instance method. Note that calling the
            // delegate will not trigger validation of the request, which ServerVariables getter will do.
            fetchServerVariableDel = Delegate.CreateDelegate(typeof(FetchServerVariableDelegate), fetchServerVariableMethodInfo) as FetchServerVariableDelegate;
            if (fetchServerVariableDel == null)
            {
                Logging.LogWarning("Unable to create delegate for System.HttpRequest.FetchServerVariable. The agent will default to pulling from HttpRequest.ServerVariables - this could cause issues with .NET Framework modules.");
                return;
            }

            Logging.LogDebug(() => "Successfully discovered and created delegate for System.HttpRequest.FetchServerVariable to wrap ServerVariables.");
        }

        /// <summary>
        /// Allows either a direct call to HttpRequest.FetchServerVariable (without validation side effect for ServerVariables), if it can be discovered on
        /// the current version of .NET Framework, or falls back to the ServerVariables dictionary.
        /// </summary>
        public static string GetSafeServerVariable(this HttpRequest request, string key)
        {
            // Null key is rejected before either path. A missing variable gives "" rather than
            // null.
            if (key == null)
            {
                throw new ArgumentNullException("GetTelrarioSafeServerVariable called with null key.");
            }

            if (fetchServerVariableDel != null)
            {
                return fetchServerVariableDel(request, key) ?? "";
            }

            return request.ServerVariables[key] ?? "";
        }
    }
}
