/*
 * Labels each ASP.NET request by the runtime type of its mapped handler, writing a platform name
 * onto the current request activity. For anything treated as Web Forms it also stores a page name
 * and, when route coverage is off, reuses that name as the observed route signature. All
 * supplemental values go through GetOrAdd, so the first value stored under a key wins.
 */
using System;
using System.Web;
using System.Web.UI;
using LanlaTra.Assess;
using LanlaTra.Model.Http;

namespace LanlaTra.AspNet
{
	using Sensors.Model;

	public static class AspNetPlatform
	{
		/// <summary>
		/// Keeps the first value stored under the key.
		/// </summary>
		internal static void GetOrAdd(RequestActivity requestActivity, string key, string value)
		{
			// A successful lookup means an earlier call in this request already stored the key, so
			// later handlers cannot overwrite it.
			if (!requestActivity.TryGetSupplementalData(key, out _))
			{
				requestActivity.AddOrUpdateSupplementalData(key, value);
			}
		}

		public static void SetBasedOnRequestHandler(
			object handler,
			IRequestContext requestContext,
			bool routeCoverageEnabled)
		{
			// Without a handler, request data or activity the method returns without recording
			// anything.
			if (handler is null)
			{
				return;
			}

			var requestData = requestContext.Current;
			if (requestData is null)
			{
				return;
			}

			var requestActivity = requestContext.RequestActivity;
			if (requestActivity is null)
			{
				return;
			}

			string handlerName = handler.GetType().ToString();

			// Transfer, static-file, forbidden and method-not-allowed handlers leave the platform
			// unset. Matching uses the exact runtime type name, so a subclass of one of these
			// handlers falls through to the checks below.
			if (handlerName is "System.Web.Handlers.TransferRequestHandler" or "System.Web.StaticFileHandler"
			                or "System.Web.HttpForbiddenHandler" or "System.Web.HttpMethodNotAllowedHandler")
			{
				return;
			}
			
			if (handlerName == "System.Web.Mvc.MvcHandler")
			{
				requestActivity.SetPlatform("ASP.NET MVC");
			}
			else if (handlerName == "System.Web.Http.WebHost.HttpControllerHandler")
			{
				requestActivity.SetPlatform("ASP.NET Web Api");
			}
			else if (handlerName.StartsWith("System.ServiceModel.Activation", StringComparison.Ordinal))
			{
				requestActivity.SetPlatform("WCF Service");
			}
			else if (handlerName.StartsWith("System.Web.Script.Services.ScriptHandlerFactory", StringComparison.Ordinal))
			{
				requestActivity.SetPlatform("ASMX Web Service");
			}
			else if (handlerName == "System.Web.WebPages.WebPageHttpHandler")
			{
				requestActivity.SetPlatform("ASP.NET Web Pages");
			}
			else
			{
				requestActivity.SetPlatform("ASP.NET Web Forms");
				if (handler is Page)
				{
					var webFormsPage = GetWebFormsPageName(handler);
					GetOrAdd(requestActivity, FindingProperties.WebFormsPage, webFormsPage);

					if (!routeCoverageEnabled)
					{
						GetOrAdd(requestActivity, FindingProperties.ObservedRouteSignature, webFormsPage);
					}
				}
				else
				{
					GetOrAdd(requestActivity, FindingProperties.WebFormsPage, handlerName);

					if (!routeCoverageEnabled)
					{
						GetOrAdd(requestActivity, FindingProperties.ObservedRouteSignature, handlerName);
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

			// A type whose full name starts with "ASP." (any case) is reported under its base
			// type's name, so a class such as ASP.default_aspx deriving from MyApp._Default yields
			// "MyApp._Default". If the base type is Page itself, the "ASP." name is kept.
			if (pageTypeName?.StartsWith("ASP.", StringComparison.OrdinalIgnoreCase) == true)
			{
				var baseType = pageType.BaseType;
				if (baseType is not null && baseType != typeof(Page))
				{
					pageTypeName = baseType.FullName;
				}
			}

			return pageTypeName;
		}
	}
}
