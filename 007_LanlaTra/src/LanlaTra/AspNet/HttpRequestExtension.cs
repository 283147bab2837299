using System;
using System.Reflection;
using System.Web;
using DalteNo.Logs;
using HttpRequest =  System.Web.HttpRequest;
namespace LanlaTra.AspNet
{
    /// <summary>
    /// Reads server variables through a delegate to the internal FetchServerVariable method when it
    /// can be bound, and through ServerVariables otherwise.
    /// </summary>
    internal static class HttpRequestExtension
    {
        private static readonly NLog.ILogger Logger;
        private readonly static FetchServerVariableDelegate _fetchServerDelegate;

        delegate string FetchServerVariableDelegate(HttpRequest instance, string key);

        /// <summary>
        /// Reflection runs once per AppDomain. If the method is missing, the delegate stays null
        /// and every call takes the ServerVariables path.
        /// </summary>
        static HttpRequestExtension()
        {
            Logger = NLogManager.CreateLogger("HttpRequestExtension");

                // This method isn't public now but it technically could be in future releases
                var methodInfo = typeof(HttpRequest).GetMethod("FetchServerVariable", BindingFlags.NonPublic | BindingFlags.Instance);
                if (methodInfo == null)
                {
                    Logger.Warn("Unable to discover System.HttpRequest.FetchServerVariable. The agent will default to pulling from HttpRequest.ServerVariables - this could cause issues with .NET Framework modules.");
                    return;
                }
                else
                {
                    //Create the delegate
                    _fetchServerDelegate = Delegate.CreateDelegate(typeof(FetchServerVariableDelegate), methodInfo) as FetchServerVariableDelegate;
                }

                if (_fetchServerDelegate == null)
                {
                    // We'll just use the default ServerVariables
                    Logger.Warn("Unable to create delegate for System.HttpRequest.FetchServerVariable. The agent will default to pulling from HttpRequest.ServerVariables - this could cause issues with .NET Framework modules.");
                }
                else
                {
                    Logger.Info("Successfully discovered and created delegate for System.HttpRequest.FetchServerVariable to wrap ServerVariables.");
                }
        }
        public static string GetTelrarioSafeServerVariable(this HttpRequest httpRequest, string key)
        {
            // A null key is a caller error and is thrown before any lookup. All other failures
            // come back as an empty string.
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            try
            {
                if (_fetchServerDelegate != null)
                {
                    // Because there is a bug in the NS Watcher framework module where the SERVER_NAME variable always return a value
                    // even if there wasn't one in the request itself. When running through HttpContext, that is not the case.
                    return _fetchServerDelegate(httpRequest, key) ?? "";
                }

                // A missing variable becomes an empty string, never null.
                return httpRequest.ServerVariables[key] ?? "";
            }
            catch (ArgumentException ae)
            {
                // can happen when Request data is passed from 
                // HttpContext.Current.Request to TraceThreadParameters.HttpRequest
                // in which folder request properties become unavailiable
                Logger.Warn($"ArgumentException when retrieving server variable with key '{key}'. Request data may be incomplete. Error:{ae}");
            }

            // Sensors Expects the value to not be null
            return string.Empty;
        }
    }


    /// <summary>
    /// Thin wrapper over the static System.Web.HttpRuntime so the host can be given another
    /// IHttpRuntime.
    /// </summary>
    public class HttpRuntime : SensorsNetFramework.Abstractions.IHttpRuntime
    {
        public string AppDomainAppPath => System.Web.HttpRuntime.AppDomainAppPath;
        
        public string AppDomainAppVirtualPath => System.Web.HttpRuntime.AppDomainAppVirtualPath;

        public bool UsingIntegratedPipeline => System.Web.HttpRuntime.UsingIntegratedPipeline;

        public Version TargetFramework => System.Web.HttpRuntime.TargetFramework;

        public Version IISVersion => System.Web.HttpRuntime.IISVersion;
    }
}
