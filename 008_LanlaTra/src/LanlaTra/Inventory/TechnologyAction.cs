using DalteNo.Logs;
using LanlaTra.Model.Http;
using LanlaTra.Policy.Tech;
using LanlaTra.Sensors.DataFlow;
using NLog;

namespace LanlaTra.Inventory
{
    /// <summary>
    /// Creates an activity event for technologies
    /// </summary>
    public class TechnologyAction : IDataFlowAction
    {
        private readonly TechnologyRule _rule;
        private readonly IRequestContext _requestContext;
        private static readonly ILogger Logger = NLogManager.CreateLogger("TechnologyAction");

        public TechnologyAction(TechnologyRule rule, IRequestContext requestContext)
        {
            _rule = rule;
            _requestContext = requestContext;
        }

        public void Execute(ref DataFlowContext context)
        {
            var requestData = _requestContext.Current;

            // Without a current request or its activity there is nothing to update.
            if (requestData?.Activity == null)
                return;

            // The rule name is used twice: as the lookup key for the framework and as the
            // technology that gets recorded.
            var technology = _rule.Name;

            //set framework
            requestData.Activity.Framework = Utilities.AppFrameworkMapper.MapFrameworkNameToType(technology);

            //add event
            requestData.Activity.AddTechnology(technology);

            // The message is built only if trace logging is enabled.
            Logger.Trace(() => $"Adding Technology Event for {technology}");
        }
    }
}
