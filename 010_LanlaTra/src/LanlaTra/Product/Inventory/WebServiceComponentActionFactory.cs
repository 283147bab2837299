/*
 * Creates a new WebServiceComponentAction for each ComponentWsRule and passes it the activity
 * tracker, thread data container and configuration it was itself built with. Because each action
 * reads api.url in its constructor, the value an action uses is the one set when Create was
 * called.
 */
using DalteNo.Configurations;
using DalteNo.Extensions;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Tech;
using LanlaTra.Model;
using LanlaTra.Product.Assess.Findings;

namespace LanlaTra.Product.Inventory
{
    public class WebServiceComponentActionFactory : IWebServiceComponentActionFactory
    {
        private readonly IApplicationActivityTracker _applicationActivityTracker;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IConfiguration _config;

        public WebServiceComponentActionFactory(
            IApplicationActivityTracker applicationActivityTracker, 
            IThreadDataContainer threadDataContainer,
            IConfiguration config)
        {
            _applicationActivityTracker = applicationActivityTracker;
            _threadDataContainer = threadDataContainer;
            _config = config;
        }

        public IDataflowAction Create(ComponentWsRule wsRule)
        {
            return new WebServiceComponentAction(wsRule, _applicationActivityTracker, _threadDataContainer, _config);
        }
    }
}
