using System;
using System.Web;
using DalteNo.CommonConfig;
using LanlaTra.Model;
using LanlaTra.Plugins.Rasp.Rules;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Sensors
{
    /// <summary>
    /// Houses the Asp.Net specific platform detection logic.
    /// </summary>
    public static class AspNetPlatform
    {
        /// <summary>
        /// Sets the reported platform from the type of the request handler. It returns without
        /// action when there is no handler or no current activity.
        /// </summary>
        public static void SetBasedOnRequestHandler(object handler, IRequestContext requestContext)
        {
            if (handler == null)
            {
                return;
            }

            var activity = requestContext.Current?.Activity;
            if (activity == null)
            {
                return;
            }

            string handlerType = handler.GetType().ToString();
            // For these file-serving handlers nothing is set, so a platform chosen by another
            // detector is left in place.
            if (
                // These classes indicate serving up a file and do not matter for grabbing a platform or path.
                handlerType == "System.Web.Handlers.TransferRequestHandler"
                || handlerType == "System.Web.StaticFileHandler"
                || handlerType == "System.Web.HttpForbiddenHandler"
                || handlerType == "System.Web.HttpMethodNotAllowedHandler"
                )
            {
                // Setting the platform will result in overwriting what EOP,FS, or ACEA determined.
                return;
            }

            if (handlerType == "System.Web.Mvc.MvcHandler")
            {
                TraceHelper.SetPlatform("ASP.NET MVC", requestContext);
            }
            else if (handlerType == "System.Web.Http.WebHost.HttpControllerHandler")
            {
                TraceHelper.SetPlatform("ASP.NET Web Api", requestContext);
            }
            else if (handlerType.StartsWith("System.ServiceModel.Activation", StringComparison.Ordinal))
            {
                // Route coverage for WCF is recorded when the source event is created, not here,
                // because the operation is not yet known at handler time.
                TraceHelper.SetPlatform("WCF Service", requestContext);
                // Don't do route coverage here. You're too late. See http handler module hook on CreateSourceEvent instead.
            }
            else if (handlerType.StartsWith("System.Web.Script.Services.ScriptHandlerFactory", StringComparison.Ordinal))
            {
                TraceHelper.SetPlatform("ASMX Web Service", requestContext);
            }
            else if (handlerType == "System.Web.WebPages.WebPageHttpHandler")
            {
                // .cshtml is CSHTML, .vbhtml is VBHTML
                TraceHelper.SetPlatform("ASP.NET Web Pages", requestContext);
            }
            else
            {
                // Any handler not matched above is treated as Web Forms, including custom
                // IHttpHandler types.
                TraceHelper.SetPlatform("ASP.NET Web Forms", requestContext);
                // Try to figure out the WebForms page for supplemental data stuff.

                if (handler is System.Web.UI.Page page)
                {
                    var pageType = GetPageType(page);
                    // The page name goes under both WebFormsPage and, when coverage is enabled,
                    // the route signature. The first value recorded for each key wins.
                    activity.SupplementalData.GetOrAdd(FindingProperties.WebFormsPage, k => pageType);
                    if (DalteNo.CommonConfig.Config.Instance.GetBoolValue("agent.route_coverage.enable"))
                    {
                        activity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature, k => pageType);
                    }
                }
                else
                {
                    // For a handler that is not a Page, its full type name stands in for the page
                    // name.
                    activity.SupplementalData.GetOrAdd(FindingProperties.WebFormsPage, k => handlerType);
                    if (DalteNo.CommonConfig.Config.Instance.GetBoolValue("agent.route_coverage.enable"))
                    {
                        activity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature, k => handlerType);
                    }
                }
            }
        }

        // WebForms only
        private static string GetPageType(object page)
        {
            // Returns an empty string for a null page. Otherwise it returns the page type name,
            // unwrapped from the generated ASP.* class when that class derives from a user
            // code-behind.
            if (page == null)
            {
                return string.Empty;
            }

            Type pageType = page.GetType();
            string pageTypeFullName = pageType.FullName;

            // Strip off the generated classes. The actual .aspx page is the BaseType, which is what we want.
            // ASP.pagename_aspx is the default generation when there is no base type.
            if (pageTypeFullName.StartsWith("ASP.", StringComparison.OrdinalIgnoreCase))
            {
                Type baseType = pageType.BaseType;
                // When the generated class derives directly from Page, there is no code-behind, so
                // the generated ASP.* name is kept.
                if ((baseType != null) && (baseType != typeof(System.Web.UI.Page)))
                {
                    pageTypeFullName = baseType.FullName;
                }
            }

            return pageTypeFullName;
        }
    }
}
