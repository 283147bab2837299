/*
 * Records a web-service component for the current request. It takes the object at the rule's URL
 * location, which must be a Uri with a non-empty OriginalString. That text is normalized through
 * UrlUtil and added to the request's activity. Anything missing stops it without recording.
 */
using System;
using System.Diagnostics;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Inventory
{
	public class WebServiceComponentAction : IDataFlowAction
	{
		private readonly DalteNo.Policy.Tech.ComponentWsRule _rule;

		private readonly IRequestContext _requestContext;

		public WebServiceComponentAction(DalteNo.Policy.Tech.ComponentWsRule rule, IRequestContext requestContext)
		{
			_rule = rule;
			_requestContext = requestContext;
		}

		public void Execute(ref DataFlowContext context)
		{
			object specifiedObject = context.GetSpecifiedObject(_rule.UrlLocation);
			if (specifiedObject == null)
			{
				return;
			}
			Uri uri = specifiedObject as Uri;
			if (uri == null)
			{
				return;
			}
			// OriginalString is the text the Uri was created from, not its canonical form.
			string url = uri.OriginalString;
			if (string.IsNullOrEmpty(url))
			{
				return;
			}
			RequestContext current = _requestContext.Current;
			if (current == null || current.Activity == null)
			{
				return;
			}
			string text = UrlUtil.NormalizeURI(url);
			current.Activity.AddWsComponent(text);
			current.Activity.AddWsComponent(text);
			// The log shows the raw URL, not the normalized text that was recorded.
			Logging.LogVerbose(new NLog.LogMessageGenerator(() => "Adding WS event for url: " + url));
		}
	}
}
