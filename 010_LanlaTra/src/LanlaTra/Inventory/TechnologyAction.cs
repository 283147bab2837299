/*
 * Tags the current request's activity with the technology a rule names. The name is stored as a
 * technology and also mapped to a framework type that replaces the activity's Framework. The data
 * flow context passed in is not read.
 */
using DalteNo.Logs;
using LanlaTra.Model.Http;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Utilities;
using NLog;

namespace LanlaTra.Inventory
{
    public class TechnologyAction : IDataFlowAction
    {
        private readonly Policy.Tech.TechnologyRule _rule;
        private readonly IRequestContext _requestContext;
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(TechnologyAction));

        public TechnologyAction(Policy.Tech.TechnologyRule rule, IRequestContext requestContext)
        {
            _rule = rule;
            _requestContext = requestContext;
        }

        public void Execute(ref DataFlowContext context)
        {
            var requestData = _requestContext.Current;
            // A missing request or activity stops here.
            if (requestData?.Activity == null)
            {
                return;
            }

            var technology = _rule.Name;
            // Each call overwrites Framework, so when several technology rules fire on one
            // request, the last one sets it.
            requestData.Activity.Framework = AppFrameworkMapper.MapFrameworkNameToType(technology);
            requestData.Activity.AddTechnology(technology);
            Logger.Trace(() => "Adding Technology Event for " + technology);
        }
    }
}
