/*
 * Marks the current request's activity with the framework named by the rule, setting that name as
 * the activity's framework and also adding it to its technologies. Unlike the component actions,
 * it reads nothing from the data-flow context.
 */
namespace LanlaTra.Sensors.Inventory
{
    using Common.Logs;
    using Common.Policy.Tech;
    using Common.Service;
    using DataFlow;
    using Model;
    using NLog;

    public class TechnologyAction : IDataFlowAction
    {
        private readonly TechnologyRule rule;
        private readonly IRequestContext requestContext;

        public TechnologyAction(TechnologyRule rule, IRequestContext requestContext)
        {
            this.rule = rule;
            this.requestContext = requestContext;
        }

        public void Execute(ref DataFlowContext context)
        {
            RequestContext current = requestContext.Current;
            // A missing request or activity stops here, as in the component actions.
            if (current == null || current.Activity == null)
            {
                return;
            }

            // The rule's name is the only input, so every run of one action records the same
            // framework.
            string frameworkName = rule.Name;
            current.Activity.SetFramework(frameworkName);

            current.Activity.AddTechnology(frameworkName);
            Logging.LogVerbose(() => "Adding Technology Event for " + frameworkName);
        }
    }
}
