/*
 * Classifies each traced ASP.NET request by its HTTP handler's type name and records the result on
 * the request activity. DetermineAndSetPlatform skips untraced requests and the listed
 * static-file, transfer, forbidden and method-not-allowed handlers. It then maps the name to a
 * platform label and stores it as the activity's framework, technology and supplemental data. Web
 * Forms is the fallback when no other name matches, and for it the page type is also recorded. The
 * route coverage flag is read at construction and re-read when its config key changes; Dispose
 * detaches that listener.
 */
using System;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Configurations.Properties;
using DalteNo.Logs;
using LanlaTra.Core.Reporting;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Utilities;
using NLog;

namespace LanlaTra.AspNet
{
    public class AspNetPlatformResolver : IAspNetPlatformResolver, IDisposable
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("AspNetPlatformResolver");

        private static readonly List<string> _ignoredHandlers = new List<string>
        {
            "System.Web.Handlers.TransferRequestHandler",
            "System.Web.StaticFileHandler",
            "System.Web.HttpForbiddenHandler",
            "System.Web.HttpMethodNotAllowedHandler",
        };

        private bool _routeCoverageEnabled;
        private readonly IConfiguration _config;

        public AspNetPlatformResolver(IConfiguration config)
        {
            _config = config;
            _config.ConfigChanged += OnConfigChanged;
            Configure();
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Other config changes are ignored, so the flag is re-read only when its own key is
            // among the changed keys.
            if (e.ChangedValueKeys.Contains("agent.route_coverage.enable"))
            {
                Configure();
            }
        }

        private void Configure()
        {
            _routeCoverageEnabled = _config.GetBoolValue("agent.route_coverage.enable");
        }

        public void DetermineAndSetPlatform(string handlerTypeName, object handler, RequestActivity activity)
        {
            //don't accumulate platform info if not tracing 
            if (activity == null)
            {
                return;
            }

            // Deliberately avoid Http Handlers that refer to static files
            if (_ignoredHandlers.Contains(handlerTypeName))
            {
                return;
            }

            var determinedPlatform = DeterminePlatform(handlerTypeName);

            SetPlatform(activity, determinedPlatform);

            // Only Web Forms requests carry a page type, so every other platform stops once its
            // platform data is set.
            if (determinedPlatform != "ASP.NET Web Forms")
            {
                return;
            }

            var pageType = GetPageType(handler, handlerTypeName);

            activity.SupplementalData.GetOrAdd(FindingProperties.WebFormsPage, k => pageType);

            if (!_routeCoverageEnabled)
            {
                // With route coverage disabled, the page type is also stored as the observed route
                // signature; with it enabled, this key is not touched here.
                activity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature, k => pageType);
            }
        }

        /// <summary>
        /// Checks run in order and the first match wins, so an unknown handler type falls through
        /// to Web Forms. For example, System.Web.Mvc.MvcHandler gives "ASP.NET MVC", while a custom
        /// handler name gives "ASP.NET Web Forms".
        /// </summary>
        private string DeterminePlatform(string handlerTypeName)
        {
            if (handlerTypeName == "System.Web.Script.Services.ScriptHandlerFactory")
            {
                return "ASMX Web Service";
            }

            if (handlerTypeName == "System.Web.Mvc.MvcHandler")
            {
                return "ASP.NET MVC";
            }

            if (handlerTypeName == "System.ServiceModel.Activation" || handlerTypeName.StartsWith("System.ServiceModel.Activation", StringComparison.Ordinal))
            {
                return "WCF Service";
            }

            if (handlerTypeName == "System.Web.Http.WebHost.HttpControllerHandler")
            {
                return "ASP.NET Web Api";
            }

            if (handlerTypeName == "System.Web.WebPages.WebPageHttpHandler")
            {
                return "ASP.NET Web Pages";
            }

            if (handlerTypeName.StartsWith("System.Web.Script.Services.ScriptHandlerFactory"))
            {
                return "ASMX Web Service";
            }

            return "ASP.NET Web Forms";
        }

        private void SetPlatform(RequestActivity activity, string platform)
        {
            Logger.Trace(() => $"Request Platform identified as: '{platform}'");

            // The label strings from DeterminePlatform are what AppFrameworkMapper receives, so
            // renaming a label can change the mapped framework type.
            activity.Framework = AppFrameworkMapper.MapFrameworkNameToType(platform);
            activity.AddTechnology(platform);
            activity.SupplementalData.GetOrAdd(FindingProperties.Platform, k => platform);
        }

        private string GetPageType(object handler, string handlerTypeName)
        {
            if (handler is System.Web.UI.Page page)
            {
                var type = page.GetType();
                var typeName = type.FullName;

                if (string.IsNullOrEmpty(typeName))
                {
                    return handlerTypeName;
                }

                // ASP.NET compiles pages into the ASP namespace as subclasses of the code-behind
                // class, so the base type's name is reported instead. For example,
                // ASP.default_aspx deriving from Shop.Default gives Shop.Default. A page without
                // code-behind derives directly from Page and keeps its ASP. name.
                if (typeName.StartsWith("ASP.", StringComparison.OrdinalIgnoreCase))
                {
                    var baseType = type.BaseType;

                    if (baseType != null && baseType != typeof(System.Web.UI.Page))
                    {
                        typeName = baseType.FullName;
                    }
                }

                return typeName;
            }

            return handlerTypeName;
        }

        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
