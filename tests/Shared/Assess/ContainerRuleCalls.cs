using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Model;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using LanlaTra.Startup;

namespace LanlaTra.Assess.Tests
{
    /// <summary>
    /// The policy a start's container provides (IPolicyProvider: the embedded resource through
    /// PolicyParser) and the rule action map its ActionMapCreator builds from that container's
    /// dataflow action creators; a rule's action is called as the event controller calls it when the
    /// profiler stand-in sends a watched method's event: after the body, with its return value,
    /// instance and arguments, in a request under analysis.
    /// </summary>
    internal sealed class ContainerRuleCalls
    {
        private readonly IContainer _container;
        private readonly AsyncLocalThreadDataContainer _threadData;
        private readonly AgentPolicy _policy;
        private readonly RuleActionMap _map;

        public ContainerRuleCalls(IContainer container, AsyncLocalThreadDataContainer threadData)
        {
            _container = container;
            _threadData = threadData;
            _policy = container.Resolve<IPolicyProvider>().GetPolicy();
            container.Resolve<IActionMapCreator>().SetupMap(_policy);
            _map = container.Resolve<SensorsInitState>().RuleActionMap;
        }

        public void StartRequest()
        {
            var assessContext = _container.Resolve<IAssessContext>();
            assessContext.HandleRequestStart();
            _threadData.ThreadData = new ThreadData
            {
                ShouldThreadBeAnalyzed = true,
                AssessContext = assessContext,
                Request = new RequestData("GET", 80, "http", "1.1", "/in", "q=1", new ConcurrentDictionary<string, List<string>>(), new ConcurrentDictionary<string, List<string>>()),
                RequestActivity = new RequestActivity()
            };
        }

        public void Call(string signature, object returnObject, object thisObject, params object[] args)
        {
            var actionId = _policy.SigRules.Single(r => r.MethodSignature == signature).ActionId;
            var context = new DataflowContext(actionId, returnObject, thisObject, args, null);
            _map.GetRuleActionForId(actionId).Action.Execute(ref context);
        }
    }
}
