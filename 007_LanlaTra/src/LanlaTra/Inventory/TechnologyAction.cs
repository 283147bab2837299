/*
 * Records a detected technology on the current request's activity: the rule's name is mapped to
 * the activity's framework type and also added to its technology list.
 */
namespace LanlaTra.Inventory;

using Common.Logs;
using Model.Http;
using NLog;
using Policy.Tech;
using Sensors.DataFlow;
using Utilities;

public class TechnologyAction : IDataFlowAction
{
    private static readonly ILogger Logger = NLogManager.CreateLogger("TechnologyAction");
    private readonly TechnologyRule _rule;
    private readonly IRequestContext _requestContext;

    public TechnologyAction(TechnologyRule rule, IRequestContext requestContext)
    {
        _rule = rule;
        _requestContext = requestContext;
    }

    public void Execute(ref DataFlowContext context)
    {
        // Without a current request that carries an activity, nothing is recorded.
        if (_requestContext.Current is not { Activity: not null } requestData)
        {
            return;
        }

        var technology = _rule.Name;

        // Framework is overwritten on every run, so the last technology rule to fire on a request
        // decides it.
        requestData.Activity.Framework = AppFrameworkMapper.MapFrameworkNameToType(technology);
        requestData.Activity.AddTechnology(technology);

        Logger.Trace(() => "Adding Technology Event for " + technology);
    }
}
