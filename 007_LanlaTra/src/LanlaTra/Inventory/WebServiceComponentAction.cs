/*
 * Records an outbound web-service URL on the current request's activity. Execute reads the object
 * at the rule's URL location and requires it to be a Uri with a non-empty original string. It then
 * normalizes that string and adds it to the activity as a web-service component.
 */
namespace LanlaTra.Inventory;

using Common.Logs;
using Common.Utilities;
using Model.Http;
using NLog;
using Policy.Tech;
using Sensors.DataFlow;
using System;

public class WebServiceComponentAction : IDataFlowAction
{
    private static readonly ILogger Logger = NLogManager.CreateLogger("WebServiceComponentAction");
    private readonly ComponentWsRule _rule;
    private readonly IRequestContext _requestContext;

    public WebServiceComponentAction(ComponentWsRule rule, IRequestContext requestContext)
    {
        _rule = rule;
        _requestContext = requestContext;
    }

    public void Execute(ref DataFlowContext context)
    {
        string url;
        if (context.GetSpecifiedObject(_rule.UrlLocation) is not { } original)
        {
            return;
        }

        // Any object other than a Uri, such as a plain string, is ignored.
        if (original as Uri is not { } uri)
        {
            return;
        }

        if (string.IsNullOrEmpty(url = uri.OriginalString))
        {
            return;
        }

        if (_requestContext.Current is not { Activity: not null } requestData)
        {
            return;
        }

        // The trace log below shows the raw OriginalString, not this normalized form.
        var processedUrl = UrlUtil.NormalizeURI(url);

        requestData.Activity.AddWsComponent(processedUrl);
        requestData.Activity.AddWsComponent(processedUrl);

        Logger.Trace(() => "Adding WS event for url: " + url);
    }
}
