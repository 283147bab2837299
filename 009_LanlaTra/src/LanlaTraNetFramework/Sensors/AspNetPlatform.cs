using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using LanlaTra.Assess;

namespace LanlaTraNetFramework.Sensors
{
    /// <summary>
    /// Provides methods for tagging the current request with information provided by the ASP.NET platform.
    /// </summary>
    public static class AspNetPlatform
    {
        /// <summary>
        /// Tags the current request with the fully qualified type of the <see cref="Page"/> and the <see cref="IHttpHandler"/> that owns it when appropriate.
        /// </summary>
        /// <param name="handler">An <see cref="IHttpHandler"/> object that will begin processing the request.</param>
        /// <param name="routeCoverageEnabled">A <see cref="bool"/> be used to enable route coverage or not.</param>
        /// <param name="requestContext">A <see cref="IRequestContext"/> be used to get the activity being observed.</param>
        public static void SetBasedOnRequestHandler(object handler, IRequestContext requestContext, bool routeCoverageEnabled)
        {
            var requestActivity = requestContext?.Current?.Activity;
            // Without an activity there is nowhere to record data, so the request is left
            // untagged.
            if (requestActivity == null || handler == null)
            {
                return;
            }

            // Type.ToString gives the namespace-qualified name, which the comparisons below depend
            // on.
            var handlerTypeFullName = handler.GetType().ToString();
            // These framework handlers carry no application code, so the request gets no platform
            // tag and no route.
            if (handlerTypeFullName == "System.Web.Handlers.TransferRequestHandler" ||
                handlerTypeFullName == "System.Web.StaticFileHandler" ||
                handlerTypeFullName == "System.Web.HttpForbiddenHandler" ||
                handlerTypeFullName == "System.Web.HttpMethodNotAllowedHandler")
            {
                return;
            }
            if (handlerTypeFullName == "System.Web.Mvc.MvcHandler")
            {
                TraceHelper.SetPlatform("ASP.NET MVC", requestContext);
            }
            else if (handlerTypeFullName == "System.Web.Http.WebHost.HttpControllerHandler")
            {
                TraceHelper.SetPlatform("ASP.NET Web Api", requestContext);
            }
            else if (handlerTypeFullName.StartsWith("System.ServiceModel.Activation", StringComparison.Ordinal))
            {
                TraceHelper.SetPlatform("WCF Service", requestContext);
            }
            else if (handlerTypeFullName.StartsWith("System.Web.Script.Services.ScriptHandlerFactory", StringComparison.Ordinal))
            {
                TraceHelper.SetPlatform("ASMX Web Service", requestContext);
                
            }
            else if(handlerTypeFullName == "System.Web.WebPages.WebPageHttpHandler")
            {
                TraceHelper.SetPlatform("ASP.NET Web Pages", requestContext);
            }
            else
            {
                // Anything not matched above, custom IHttpHandler types included, counts as Web
                // Forms.
                TraceHelper.SetPlatform("ASP.NET Web Forms", requestContext);
                // Try for an aspx page, if we are in an HttpHandler fails and we'll use the handler object
                if (handler is Page)
                {
                    // base.GetType() is the generated code class (*.aspx.g.cs) while BaseType is what we want only when it is
                    // not the default Page.  Such can be true when a user supplies the @Page directive with "Inherits" or
                    // "CodeBehind=" (when it has a "Inherits").
                    var pageType = GetPageTypeFromObj(handler);
                    // GetOrAdd keeps any value already recorded for this request, so a later
                    // handler for the same request never overwrites the first page type.
                    requestActivity.SupplementalData.GetOrAdd(FindingProperties.WebFormsPage, bod => pageType);

                    // If Routing is on, set the observed route based on the page type if it has not been set
                    if (routeCoverageEnabled)
                    {
                        // Only set when no route was recorded yet, so a more specific route
                        // captured elsewhere keeps priority over the page type.
                        requestActivity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature, soj => pageType);
                    }

                    return;
                }

                // save as HTTP Handler if not a Page
                requestActivity.SupplementalData.GetOrAdd(FindingProperties.WebFormsPage, bod => handlerTypeFullName);

                // If Routing is on, set the observed route based on the page type if it has not been set
                if (routeCoverageEnabled)
                {
                    // A non-Page handler's own full type name serves as its route.
                    requestActivity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature, soj => handlerTypeFullName);
                }
            }
        }

        /// <summary>
        /// Get Page Type From ASPX Code behind in a *.aspx.g.cs from an object, i.e. something that implements IHttpHandler
        /// </summary>
        /// <param name="obj">Code behind page object</param>
        /// <returns>The type of page referred to in the code behind page, i.e. ASP.Home_aspx usually</returns>
        private static string GetPageTypeFromObj(object obj)
        {
            // Empty result for null input; the caller only passes a non-null Page.
            if (obj == null)
            {
                return string.Empty;
            }

            var type = obj.GetType();
            var fullName = type.FullName;

            // Generated page classes live in the "ASP." namespace; for those, the base type names
            // the code-behind class unless it is plain Page. Example: ASP.home_aspx deriving from
            // MyApp.Home yields "MyApp.Home", while one deriving directly from Page keeps
            // "ASP.home_aspx".
            if (fullName.StartsWith("ASP.", StringComparison.OrdinalIgnoreCase))
            {
                var baseType = type.BaseType;

                if (baseType != null && baseType != typeof(Page))
                {
                    fullName = baseType.FullName;
                }
            }

            return fullName;
        }
    }
}
