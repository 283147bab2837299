using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using LanlaTra.Startup;

namespace LanlaTra.Assess.Tests
{
    /// <summary>
    /// The policy a start's container provides (IPolicyProvider: the embedded resource through
    /// PolicyParser), each rule turned into its action by that container's dataflow action creators,
    /// and called as the profiler stand-in calls a watched method: after the body, with its return
    /// value, instance and arguments, in a request under analysis.
    /// </summary>
    internal sealed class ContainerRuleCalls
    {
        private readonly IContainer _container;
        private readonly AsyncLocalThreadDataContainer _threadData;
        private readonly AgentPolicy _policy;

        public ContainerRuleCalls(IContainer container, AsyncLocalThreadDataContainer threadData)
        {
            _container = container;
            _threadData = threadData;
            _policy = container.Resolve<IPolicyProvider>().GetPolicy();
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
            var rule = _policy.SigRules.Single(r => r.MethodSignature == signature);
            var action = _container.Resolve<IEnumerable<IDataflowActionCreator>>().Select(c => c.MakeActionFromRule(rule)).First(a => a != null);
            var context = new DataflowContext(returnObject, thisObject, args, null);
            action.Execute(ref context);
        }
    }
}
