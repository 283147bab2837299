/*
 * Classifies each ASP.NET request by the full type name of its HTTP handler and records the
 * resulting platform label on the request activity; for Web Forms it also records the page type.
 * The route-coverage flag is read from configuration at construction and re-read when a config
 * change includes its key. Dispose removes that change handler. DeterminePlatform maps known
 * handler names to labels and falls back to Web Forms. GetPageType resolves the developer's
 * code-behind class rather than the compiled ASP. page class.
 */
using LanlaTra.Model.Http;
using DalteNo.Logs;
using System.Web.UI;
using System;
using DalteNo.Configurations;
using System.Collections.Generic;
using NLog;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Sensors.Model;

namespace LanlaTra.AspNet.Framework
{
    public class AspNetPlatformResolver : IAspNetPlatformResolver, IDisposable
    {
        private bool _routeCoverageEnabled;
        private readonly IConfiguration _config;
        private static readonly ILogger Logger = NLogManager.CreateLogger("AspNetPlatformResolver");
        /// <summary>
        /// Handlers listed here are skipped entirely, so no platform is set for them; matching is
        /// exact and case-sensitive on the full type name.
        /// </summary>
        private static readonly List<string> _ignoredHandlers = new List<string> 
        {
            "System.Web.Handlers.TransferRequestHandler", 
            "System.Web.StaticFileHandler", 
            "System.Web.HttpForbiddenHandler",
            "System.Web.HttpMethodNotAllowedHandler",
        };

        public AspNetPlatformResolver(IConfiguration config)
        {
            _config = config;
            // Subscribing here keeps this instance attached to the config object until Dispose
            // removes the handler.
            _config.ConfigChanged += OnConfigChanged;
            Configure();
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only a change to the route coverage key triggers a re-read; other config changes
            // leave the cached flag as it is.
            if (e.ChangedValueKeys.Contains("agent.route_coverage.enable"))
            {
                Configure();
            }
        }

        private void Configure()
        {
            _routeCoverageEnabled = _config.GetBoolValue("agent.route_coverage.enable");
        }

        /// <summary>
        /// A null activity or an ignored handler returns early and leaves the activity untouched.
        /// For Web Forms, the page type is stored as supplemental data, and is stored again as the
        /// observed route signature when route coverage is enabled.
        /// </summary>
        public void DetermineAndSetPlatform(string handlerTypeName, object handler, RequestActivity activity)
        {
            string pageType = default;

            if (activity == null) return;

            if (_ignoredHandlers.Contains(handlerTypeName))
            {
                return;
            }

            var platformName = DeterminePlatform(handlerTypeName);

            Logger.Trace(() => $"Request Platform identified as: '{platformName}'");
            activity.SetPlatform(platformName);

            if (platformName == "ASP.NET Web Forms")
            {
                pageType = GetPageType(handler, handlerTypeName);

                activity.AddOrUpdateSupplementalData(FindingProperties.WebFormsPage, pageType);

                if (_routeCoverageEnabled)
                {
                    activity.AddOrUpdateSupplementalData(FindingProperties.ObservedRouteSignature, pageType);
                    Logger.Trace($"Coverage - Observed {pageType}");
                }
            }
        }

        /// <summary>
        /// Exact names are checked first, then prefix matches for WCF and script handler names. For
        /// example, a name that starts with System.ServiceModel.Activation. and is followed by a
        /// handler class yields 'WCF Service'. Any unrecognized name is labeled Web Forms, so
        /// callers treat unknown handlers as pages.
        /// </summary>
        private string DeterminePlatform(string handlerTypeName)
        {
            if (handlerTypeName == "System.Web.Script.Services.ScriptHandlerFactory")
            {
                return "ASMX Web Service";
            }
            else if (handlerTypeName == "System.Web.Mvc.MvcHandler")
            {
                return "ASP.NET MVC";
            }
            else if (handlerTypeName == "System.ServiceModel.Activation")
            {
                return "WCF Service";
            }
            else if (handlerTypeName == "System.Web.Http.WebHost.HttpControllerHandler")
            {
                return "ASP.NET Web Api";
            }
            else if (handlerTypeName == "System.Web.WebPages.WebPageHttpHandler")
            {
                return "ASP.NET Web Pages";
            }

            if (handlerTypeName.StartsWith("System.ServiceModel.Activation", StringComparison.Ordinal))
            {
                return "WCF Service";
            }

            if (handlerTypeName.StartsWith("System.Web.Script.Services.ScriptHandlerFactory"))
            {
                return "ASMX Web Service";
            }

            return "ASP.NET Web Forms";
        }

        /// <summary>
        /// Returns the handler type name when the handler is not a Page or its type has no full
        /// name. A compiled page whose name starts with 'ASP.' (case-insensitive) is replaced by
        /// its base type: ASP.default_aspx deriving from MyApp.Default yields MyApp.Default. If the
        /// base type is Page itself or absent, the ASP. name is kept.
        /// </summary>
        private string GetPageType(object handler, string handlerTypeName)
        {
            if (!(handler is Page p))
            {
                return handlerTypeName;
            }

            var currentType = p.GetType();
            var returnName = currentType.FullName;

            if (string.IsNullOrEmpty(returnName))
            {
                return handlerTypeName;
            }

            if (returnName.StartsWith("ASP.", StringComparison.OrdinalIgnoreCase))
            {
                var baseType = currentType.BaseType;

                if (baseType == null)
                {
                    return returnName;
                }
                else if (baseType == typeof(Page))
                {
                    return returnName;
                }

                returnName = baseType.FullName;
            }

            return returnName;
        }

        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
