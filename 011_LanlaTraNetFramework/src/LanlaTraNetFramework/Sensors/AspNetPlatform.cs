/*
 * Labels the ASP.NET handler serving the current request with a platform name by matching its
 * runtime type's full name, and stores it on the request context through TraceHelper.SetPlatform.
 * Nothing is recorded when the handler is null or the request context has no current activity.
 * Transfer, static file, forbidden and method-not-allowed handlers return without a label. Any
 * handler type not matched is labelled Web Forms, and a page name is also stored in the activity's
 * supplemental data, and again as the observed route signature when route coverage is enabled in
 * the config.
 */
using System;
using System.Web;
using System.Web.UI;
using DalteNo.CommonConfig;
using LanlaTra.RouteCoverage;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;

namespace LanlaTraNetFramework.Sensors
{
    public static class AspNetPlatform
    {
        public static void SetBasedOnRequestHandler(object handler, IRequestContext requestContext, IConfig config)
        {
            if (handler == null)
            {
                return;
            }

            // Both a missing current context and a missing activity end the method here, so not
            // even a platform label is set.
            var requestActivity = requestContext.Current?.Activity;
            if (requestActivity != null)
            {
                var handlerType = handler.GetType().ToString();
                // Cases compare the type's full name as a string, so none of these handler types
                // are referenced at compile time.
                switch (handlerType)
                {
                    case "System.Web.Handlers.TransferRequestHandler":
                    case "System.Web.StaticFileHandler":
                    case "System.Web.HttpForbiddenHandler":
                    case "System.Web.HttpMethodNotAllowedHandler":
                        return;
                    case "System.Web.Mvc.MvcHandler":
                        TraceHelper.SetPlatform("ASP.NET MVC", requestContext);
                        break;
                    case "System.Web.Http.WebHost.HttpControllerHandler":
                        TraceHelper.SetPlatform("ASP.NET Web Api", requestContext);
                        break;
                    // There could be other WCF transport types
                    case var httpTransport when httpTransport.StartsWith("System.ServiceModel.Activation", StringComparison.Ordinal):
                        TraceHelper.SetPlatform("WCF Service", requestContext);
                        break;
                    // A prefix match, so any type name beginning with this string counts as the
                    // ASMX factory.
                    case var scriptHandlerFactory when scriptHandlerFactory.StartsWith("System.Web.Script.Services.ScriptHandlerFactory", StringComparison.Ordinal):
                        TraceHelper.SetPlatform("ASMX Web Service", requestContext);
                        break;
                    case "System.Web.WebPages.WebPageHttpHandler":
                        TraceHelper.SetPlatform("ASP.NET Web Pages", requestContext);
                        break;

                    default:
                        TraceHelper.SetPlatform("ASP.NET Web Forms", requestContext);

                        // Page instances are resolved to their code-behind class; any other
                        // unmatched handler keeps its full type name.
                        var webFormsPageName = handler is Page ? GetBaseType(handler) : handlerType;
                        // GetOrAdd leaves a value already stored under this key in place, so the
                        // first name recorded for the activity wins.
                        requestActivity.SupplementalData.GetOrAdd(FindingProperties.WebFormsPage, _ => webFormsPageName);

                        if (RouteCoverageUtils.IsEnabled(config))
                        {
                            requestActivity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature, _ => webFormsPageName);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// For runtime-generated page types whose name starts with "ASP.", such as
        /// "ASP.default_aspx" deriving from "Site.Default", this returns "Site.Default". If the
        /// generated type derives directly from Page, or has no base type, its own "ASP." name is
        /// returned unchanged.
        /// </summary>
        private static string GetBaseType(object page)
        {
            if (page == null)
            {
                return string.Empty;
            }

            Type pageType = page.GetType();
            var typeFullName = pageType.FullName;

            if (typeFullName.StartsWith("ASP.", StringComparison.OrdinalIgnoreCase))
            {
                var baseType = pageType.BaseType;
                if (baseType != null && baseType != typeof(Page))
                {
                    typeFullName = baseType.FullName;
                }
            }

            return typeFullName;
        }
    }
}
