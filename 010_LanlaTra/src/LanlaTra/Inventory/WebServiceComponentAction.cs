/*
 * Records a web service component on the current request's activity. It takes the object at the
 * rule's URL location in the data flow context, accepts it only if it is a Uri, normalizes its
 * original text and adds it to the activity. Any other object type, an empty URL or a missing
 * request or activity ends the call with nothing added.
 */
using System;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Model.Http;
using LanlaTra.Sensors.DataFlow;
using NLog;

namespace LanlaTra.Inventory
{
    public class WebServiceComponentAction : IDataFlowAction
    {
        private readonly Policy.Tech.ComponentWsRule _rule;
        private readonly IRequestContext _requestContext;
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(WebServiceComponentAction));

        public WebServiceComponentAction(Policy.Tech.ComponentWsRule rule, IRequestContext requestContext)
        {
            _rule = rule;
            _requestContext = requestContext;
        }

        public void Execute(ref DataFlowContext context)
        {
            var specifiedUrlTarget = context.GetSpecifiedObject(_rule.UrlLocation);
            if (specifiedUrlTarget == null)
            {
                return;
            }
                
            string url;
            switch (specifiedUrlTarget)
            {
                case Uri uri when uri != null:
                    // OriginalString keeps the text the Uri was built from, before any escaping or
                    // canonical form the Uri applies.
                    url = uri.OriginalString;
                    break;
                default:
                    return;
            }

            if (string.IsNullOrEmpty(url))
            {
                return;
            }

            var requestData = _requestContext.Current;
            if (requestData?.Activity == null)
            {
                return;
            }

            var normalizedUri = UrlUtil.NormalizeURI(url);

            requestData.Activity.AddWsComponent(normalizedUri);
            requestData.Activity.AddWsComponent(normalizedUri);
            // The trace shows the raw URL, not the normalized form that was stored.
            Logger.Trace(() => "Adding WS event for url: " + url);
        }
    }
}
