using System;
using System.Reflection;
using System.Web;
using DalteNo.Utilities;

namespace LanlaTraNetFramework.Utilities
{    
    /// <summary>
    /// Class representing extension methods for the HttpRequest object where a method must be retrieved via reflection.
    /// </summary>
    internal static class HttpRequestExtension
    {
        /// <summary>
        /// Delegate which calls the internal System.Web.HttpRequest.FetchServerVariable method.
        /// </summary>
        private delegate string FetchServerVariableDelegate(HttpRequest instance, string key);

        /// <summary>
        /// Object instance of the FetchServerVariableDelegate if the method was able to be discovered.
        /// </summary>
        private static readonly FetchServerVariableDelegate _fetchServerDelegate;

        /// <summary>
        /// Static constructor which tries to create the above _fetchServerDelegate object.  If this fails,
        /// ServerVariables is used and may be vulnerable to bypass attack.
        /// </summary>
        static HttpRequestExtension()
        {
            // Looked up by name because the method is not public; a null result means this runtime
            // does not expose it, and every read then falls back to the ServerVariables
            // collection.
            var methodInfo = typeof(HttpRequest).GetMethod("FetchServerVariable", BindingFlags.Instance | BindingFlags.NonPublic);
            if(methodInfo == null)
            {
                Logging.LogWarning("Unable to discover System.HttpRequest.FetchServerVariable. The agent will default to pulling from HttpRequest.ServerVariables - this could cause issues with .NET Framework modules.");
                return;
            }

            // CreateDelegate yields an open instance delegate, so the HttpRequest passed at each
            // call becomes the instance the method runs on.
            _fetchServerDelegate = Delegate.CreateDelegate(typeof(FetchServerVariableDelegate), methodInfo) as FetchServerVariableDelegate;
            if (_fetchServerDelegate == null)
            {
                Logging.LogWarning("Unable to create delegate for System.HttpRequest.FetchServerVariable. The agent will default to pulling from HttpRequest.ServerVariables - this could cause issues with .NET Framework modules.");
                return;
            }

            Logging.LogDebug("Successfully discovered and created delegate for System.HttpRequest.FetchServerVariable to wrap ServerVariables.");
        }

        /// <summary>
        /// Safe version of the FetchServerVariable method which uses .NET to read the value in the case that a module
        /// has replaced the ServerVariables collection in bypass.
        /// </summary>
        public static string GetTelrarioSafeServerVariable(this HttpRequest httpRequest, string key)
        {
            // A null key is rejected before either lookup path runs, so both paths always receive
            // a real key.
            if (key == null)
            {
                throw new ArgumentNullException("GetTelrarioSafeServerVariable called with null key.");
            }
            
            if (_fetchServerDelegate != null)
            {
                // Reading through the internal fetch avoids going through a ServerVariables
                // collection that another module may have replaced. A missing variable comes back
                // as an empty string, never null.
                return _fetchServerDelegate(httpRequest, key) ?? "";
            }

            // Fallback when the delegate could not be built; this reads whatever collection is
            // currently attached to the request.
            return httpRequest.ServerVariables[key] ?? "";
        }
    }
}
