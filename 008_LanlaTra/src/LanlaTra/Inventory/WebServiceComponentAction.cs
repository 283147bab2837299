/*
 * Records a web-service component on the current request's activity from a URL found in the
 * data-flow context at the rule's location. The value must be a Uri with a non-empty original
 * string. Anything else, or a missing current activity, ends the call with no effect. The URL is
 * normalized before it is added.
 */
using System;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Model.Http;
using LanlaTra.Policy.Tech;
using LanlaTra.Sensors.DataFlow;
using NLog;

namespace LanlaTra.Inventory
{
    public class WebServiceComponentAction : IDataFlowAction
    {
        private readonly ComponentWsRule _rule;
        private readonly IRequestContext _requestContext;
        private static readonly ILogger Logger = NLogManager.CreateLogger("WebServiceComponentAction");

        public WebServiceComponentAction(ComponentWsRule rule, IRequestContext requestContext)
        {
            _rule = rule;
            _requestContext = requestContext;
        }

        public void Execute(ref DataFlowContext context)
        {
            string url;

            var urlObj = context.GetSpecifiedObject(_rule.UrlLocation);
            if (urlObj == null)
                return;

            if (!(urlObj is Uri tempUri))
                return;

            if (tempUri == null)
                return;

            // OriginalString keeps the text the Uri was built from rather than its canonical form.
            url = tempUri.OriginalString;

            if (string.IsNullOrEmpty(url))
                return;

            var requestData = _requestContext.Current;
            if (requestData?.Activity == null)
                return;

            var normalized = UrlUtil.NormalizeURI(url);
            requestData.Activity.AddWsComponent(normalized);
            requestData.Activity.AddWsComponent(normalized);

            Logger.Trace(() => $"Adding WS event for url: {url}");
        }
    }
}
