using System;
using System.Web;
using System.Web.UI;
using LanlaTra.Assess;
using LanlaTra.Model.Http;

namespace LanlaTra.AspNet
{
	using Sensors.Model;

	/// <summary>
	/// Sets the platform name for the current request from the type of its mapped handler and, for
	/// Web Forms, records the page that was hit.
	/// </summary>
	public static class AspNetPlatform
	{
		public static void SetBasedOnRequestHandler(
			object handler,
			IRequestContext requestContext,
			bool routeCoverageEnabled)
		{
			if (handler is null)
			{
				return;
			}

			var requestData = requestContext.Current;
			if (requestData is null)
			{
				return;
			}

			var requestActivity = requestData.Activity;
			if (requestActivity is null)
			{
				return;
			}

			string handlerName = handler.GetType().ToString();

			// Transfer, static file, forbidden and method-not-allowed handlers leave the platform
			// unset.
			if (handlerName is "System.Web.Handlers.TransferRequestHandler" or "System.Web.StaticFileHandler"
			                or "System.Web.HttpForbiddenHandler" or "System.Web.HttpMethodNotAllowedHandler")
			{
				return;
			}
			
			if (handlerName == "System.Web.Mvc.MvcHandler")
			{
				TraceHelper.SetPlatform("ASP.NET MVC", requestContext);
			}
			else if (handlerName == "System.Web.Http.WebHost.HttpControllerHandler")
			{
				TraceHelper.SetPlatform("ASP.NET Web Api", requestContext);
			}
			else if (handlerName.StartsWith("System.ServiceModel.Activation", StringComparison.Ordinal))
			{
				TraceHelper.SetPlatform("WCF Service", requestContext);
			}
			else if (handlerName.StartsWith("System.Web.Script.Services.ScriptHandlerFactory", StringComparison.Ordinal))
			{
				TraceHelper.SetPlatform("ASMX Web Service", requestContext);
			}
			else if (handlerName == "System.Web.WebPages.WebPageHttpHandler")
			{
				TraceHelper.SetPlatform("ASP.NET Web Pages", requestContext);
			}
			else
			{
				TraceHelper.SetPlatform("ASP.NET Web Forms", requestContext);
				if (handler is Page)
				{
					var webFormsPage = GetWebFormsPageName(handler);
					// GetOrAdd keeps the first value, so a later call for the same request never
					// overwrites the page.
					requestActivity.SupplementalData.GetOrAdd(FindingProperties.WebFormsPage, _ => webFormsPage);

					// With route coverage on, the route signature is left for route coverage to
					// fill in.
					if (!routeCoverageEnabled)
					{
						requestActivity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature,
							_ => webFormsPage);
					}
				}
				else
				{
					requestActivity.SupplementalData.GetOrAdd(FindingProperties.WebFormsPage,
						_ => handlerName);

					if (!routeCoverageEnabled)
					{
						requestActivity.SupplementalData.GetOrAdd(FindingProperties.ObservedRouteSignature,
							_ => handlerName);
					}
				}
			}
		}

		private static string GetWebFormsPageName(object page)
		{
			if (page is null)
			{
				return string.Empty;
			}

			var pageType = page.GetType();
			var pageTypeName = pageType.FullName;

			// Names starting with "ASP." are treated as generated page classes, so their base type
			// names the page instead; a base of Page itself is not used.
			if (pageTypeName?.StartsWith("ASP.", StringComparison.OrdinalIgnoreCase) == true)
			{
				var baseType = pageType.BaseType;
				if (baseType is not null && baseType != typeof(Page))
				{
					pageTypeName = baseType.FullName;
				}
			}

			// May return null when FullName is null.
			return pageTypeName;
		}
	}
}
