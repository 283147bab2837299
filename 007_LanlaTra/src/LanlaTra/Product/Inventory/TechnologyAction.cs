/*
 * Dataflow action that labels the current request's activity with the technology named by its
 * rule. It does nothing outside a request, and only logs the technology at trace level once the
 * platform has been set.
 */
namespace LanlaTra.Product.Inventory
{
    using LanlaTra.Instrumentation;
    using LanlaTra.Instrumentation.Policy.Tech;
    using LanlaTra.Model.Http;
    using LanlaTra.Utilities;

    using static DalteNo.Logs.NLogManager;

    public class TechnologyAction : IDataflowAction
    {
        private static readonly NLog.ILogger Logger = CreateLogger("TechnologyAction");

        private readonly TechnologyRule _rule;

        private readonly IRequestContext _requestContext;

        public TechnologyAction(TechnologyRule rule, IRequestContext requestContext)
        {
            _rule = rule;
            _requestContext = requestContext;
        }

        public void Execute(ref DataflowContext context)
        {
            var requestData = _requestContext.Current;
            // Without a current request there is no activity to label, so the event is dropped.
            if (requestData == null)
            {
                return;
            }

            // The rule's name doubles as the technology identifier.
            var technology = _rule.Name;
            // The null-conditional call skips setting the platform when the request has no
            // activity, though the trace message is still written.
            _requestContext.RequestActivity?.SetPlatform(technology);
            Logger.Trace(() => $"Adding Technology Event for {technology}");
        }
    }
}
