/*
 * Marks the current request's activity with the technology named by a rule; the data-flow context
 * passed to Execute is not read at all.
 */
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.Policy.Tech;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Inventory
{
    public class TechnologyAction : IDataFlowAction
    {
        private readonly TechnologyRule _rule;
        private readonly IRequestContext _requestContext;

        public TechnologyAction(TechnologyRule rule, IRequestContext requestContext)
        {
            _rule = rule;
            _requestContext = requestContext;
        }

        public void Execute(ref DataFlowContext context)
        {
            RequestContext requestContext = _requestContext.Current;

            // A missing request context or activity stops here.
            if (requestContext?.Activity == null)
            {
                return;
            }

            // The rule's name is used twice, first to set the activity's framework and then to add
            // it to the activity's technologies, in that order.
            string technology = _rule.Name;
            requestContext.Activity.SetFramework(technology);
            requestContext.Activity.AddTechnology(technology);

            Logging.LogVerbose(() => "Adding Technology Event for " + technology);
        }
    }
}
