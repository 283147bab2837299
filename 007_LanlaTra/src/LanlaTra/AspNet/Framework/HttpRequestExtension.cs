/*
 * Reads server variables from an HttpRequest. It prefers a delegate bound by reflection to the
 * non-public HttpRequest.FetchServerVariable method and otherwise uses the public ServerVariables
 * collection. The static constructor tries to discover and bind the method once per AppDomain and
 * logs which path will be used. The extension method then uses whichever path is available and
 * turns null results into an empty string.
 */
using System;
using System.Reflection;
using System.Web;
using DalteNo.Logs;

namespace LanlaTra.AspNet.Framework {
	internal static class HttpRequestExtension {
		private static readonly NLog.ILogger Logger;

		// Create a delegate for System.Web.HttpRequest.FetchServerVariable so we don't need to use HttpRequest.ServerVariables
		private delegate string FetchServerVariableDelegate(HttpRequest instance, string key);
		/// <summary>
		/// Null when the method was not found or binding failed; the extension method then falls
		/// back to ServerVariables.
		/// </summary>
		private static readonly FetchServerVariableDelegate _fetchServerDelegate;

		static HttpRequestExtension() {
			Logger = NLogManager.CreateLogger("HttpRequestExtension");
			var fetchServerMethod = typeof(HttpRequest).GetMethod("FetchServerVariable", BindingFlags.NonPublic | BindingFlags.Instance);

			if (fetchServerMethod == null) {
				Logger.Warn("Unable to discover System.HttpRequest.FetchServerVariable. The agent will default to pulling from HttpRequest.ServerVariables - this could cause issues with .NET Framework modules.");
			} else {
				// The delegate is open-instance, so the HttpRequest is passed as its first
				// argument on each call.
				_fetchServerDelegate = Delegate.CreateDelegate(typeof(FetchServerVariableDelegate), fetchServerMethod) as FetchServerVariableDelegate;
				if (_fetchServerDelegate == null) {
					Logger.Warn("Unable to create delegate for System.HttpRequest.FetchServerVariable. The agent will default to pulling from HttpRequest.ServerVariables - this could cause issues with .NET Framework modules.");
				} else {
					Logger.Info("Successfully discovered and created delegate for System.HttpRequest.FetchServerVariable to wrap ServerVariables.");
				}
			}
		}

		/// <summary>
		/// Never returns null: a missing variable, or an ArgumentException from either path, yields
		/// an empty string. Other exceptions propagate to the caller.
		/// </summary>
		public static string GetTelrarioSafeServerVariable(this HttpRequest httpRequest, string key) {
			if (key == null) {
				throw new ArgumentNullException(nameof(key));
			}

			try {
				if (_fetchServerDelegate != null) {
					var value = _fetchServerDelegate(httpRequest, key);
					if (value == null) value = "";

					return value;
				} else {
					var value = httpRequest.ServerVariables[key];
					if (value == null) value = "";

					return value;
				}
			} catch (ArgumentException e) {
				Logger.Warn($"ArgumentException when retrieving server variable with key '{key}'. Request data may be incomplete. Error:{e}");
			}
	
			return string.Empty;
		}
	}
}
