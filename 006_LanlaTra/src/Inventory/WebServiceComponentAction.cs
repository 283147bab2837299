/*
 * Records a web-service component on the current request's activity from a URL found in the
 * data-flow context. Execute goes on only when the located value is a Uri with non-empty original
 * text and a current activity exists. It then normalizes that text with UrlUtil and adds the
 * normalized form to the activity.
 */
using System;
using DalteNo.Logs;
using DalteNo.Policy.Tech;
using DalteNo.Utilities;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Inventory
{
    public class WebServiceComponentAction : IDataFlowAction
    {
        private readonly ComponentWsRule _rule;
        private readonly IRequestContext _requestContext;

        public WebServiceComponentAction(ComponentWsRule rule, IRequestContext requestContext)
        {
            _rule = rule;
            _requestContext = requestContext;
        }

        public void Execute(ref DataFlowContext context)
        {
            object urlObject = context.GetSpecifiedObject(_rule.UrlLocation);
            if(urlObject == null)
            {
                return;
            }

            // Only Uri instances count; a URL held as a plain string or any other type is ignored
            // without logging.
            Uri uri = urlObject as Uri;
            if (uri == null)
            {
                return;
            }

            string url = uri.OriginalString;

            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            RequestContext requestContext = _requestContext.Current;
            if (requestContext?.Activity == null)
            {
                return;
            }

            string normalized = UrlUtil.NormalizeURI(url);

            requestContext.Activity.AddWsComponent(normalized);
            requestContext.Activity.AddWsComponent(normalized);

            // The log shows the raw URL text, not the normalized form added above.
            Logging.LogVerbose(() => "Adding WS event for url: " + url);
        }
    }
}
