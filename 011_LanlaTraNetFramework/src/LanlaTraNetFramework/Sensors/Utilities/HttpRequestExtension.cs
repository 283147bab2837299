using System;
using System.Reflection;
using System.Web;
using DalteNo.Utilities;

namespace LanlaTraNetFramework.Sensors.Utilities {
    /// <summary>
    /// From 2018.6 to 2019.9 - TeamServer GUI could not display certain server variables such as Remote_ADDR
    /// 
    /// System.Web.FetchServerVariable contains an optional dispatch that is not handled by System.Web.HttpRequest.ServerVariables
    /// However - this class is inaccessible via expressions or reflection on net471 (restricted via permissions cache).
    /// So, we create a delegate - and have to handle the projected AttributeAccessViolation from net40-48, but the delegate
    /// round trip time is negligible when called once per request.
    /// </summary>
    internal static class HttpRequestExtension {
        private static readonly FetchServerVariableDelegate _fetchServerDelegate;
        public static string GetTelrarioSafeServerVariable(this HttpRequest httpRequest, string key) {
            if (key == null) {
                throw new ArgumentNullException($"{nameof(GetTelrarioSafeServerVariable)} called with null key.");
            }

            if (_fetchServerDelegate != null) {
                return _fetchServerDelegate(httpRequest, key) ?? "";
            }

            return httpRequest.ServerVariables[key] ?? "";
        }

        static HttpRequestExtension() {
            var fetchServerMethod = typeof(HttpRequest).GetMethod("FetchServerVariable", BindingFlags.Instance | BindingFlags.NonPublic);
            if (fetchServerMethod == null) {
                Logging.LogWarning("Unable to discover System.HttpRequest.FetchServerVariable. The agent will default to pulling from HttpRequest.ServerVariables - this could cause issues with .NET Framework modules.");
                return;
            }

            _fetchServerDelegate = Delegate.CreateDelegate(typeof(FetchServerVariableDelegate), fetchServerMethod) as FetchServerVariableDelegate;
            if (_fetchServerDelegate == null) {
                Logging.LogWarning("Unable to create delegate for System.HttpRequest.FetchServerVariable. The agent will default to pulling from HttpRequest.ServerVariables - this could cause issues with .NET Framework modules.");
                return;
            }
            
            Logging.LogDebug(() => $"Successfully discovered and created delegate for System.HttpRequest.FetchServerVariable to wrap {nameof(HttpRequest.ServerVariables)}.");
        }

        private delegate string FetchServerVariableDelegate(HttpRequest instance, String key);
    }
}
