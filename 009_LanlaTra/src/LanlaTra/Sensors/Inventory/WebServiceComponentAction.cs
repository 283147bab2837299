/*
 * Records a web service component for the current request's activity, using the URL found at the
 * rule's location in the data-flow context. The value must be a System.Uri with a non-empty
 * OriginalString, and anything else, or a missing request or activity, ends the step without
 * recording.
 */
namespace LanlaTra.Sensors.Inventory
{
    using Common.Logs;
    using Common.Policy.Tech;
    using Common.Service;
    using Common.Utilities;
    using DataFlow;
    using Model;
    using NLog;

    public class WebServiceComponentAction : IDataFlowAction
    {
        private readonly ComponentWsRule rule;
        private readonly IRequestContext requestContext;

        public WebServiceComponentAction(ComponentWsRule rule, IRequestContext requestContext)
        {
            this.rule = rule;
            this.requestContext = requestContext;
        }

        public void Execute(ref DataFlowContext context)
        {
            object url = context.GetSpecifiedObject(rule.UrlLocation) as object;

            if (url == null)
                return;

            var requestUri = url as System.Uri;
            if (requestUri == null)
                return;

            // OriginalString is the URL text as supplied, and it is normalized only after the
            // request checks pass.
            string requestUrl = requestUri.OriginalString;

            if (string.IsNullOrEmpty(requestUrl))
                return;

            RequestContext current = requestContext.Current;
            if (current == null || current.Activity == null)
            {
                return;
            }

            string normalizedUri = UrlUtil.NormalizeURI(requestUrl);
            current.Activity.AddWsComponent(normalizedUri);
            current.Activity.AddWsComponent(normalizedUri);
            // The log shows the raw URL, not the normalized form that was stored.
            Logging.LogVerbose(() => "Adding WS event for url: " + requestUrl);
        }
    }
}
