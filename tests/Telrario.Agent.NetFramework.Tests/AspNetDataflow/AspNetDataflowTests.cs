using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Autofac;
using DalteNo.Autofac;
using DalteNo.Utilities;
using LanlaTra;
using LanlaTra.AspNet;
using LanlaTra.Assess.Tests;
using LanlaTra.AspNet.Instrumentation.Actions;
using LanlaTra.AspNet.Platform.MVC;
using LanlaTra.AspNet.Product.Assess.Dataflow;
using LanlaTra.AspNet.Product.Assess.Dataflow.Custom;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Reporting;
using Telrario.Agent.NetFramework.Tests.AspNet;
using Xunit;
using SourceRule = LanlaTra.Instrumentation.Policy.Dataflow.SourceRule;

namespace Telrario.Agent.NetFramework.Tests.AspNetDataflow
{
    /// <summary>
    /// The ASP.NET dataflow creators as TelrarioHttpModule's registries give them: the Clr4 creator
    /// turns the header and redirect callback rules into their actions, which report a tainted value
    /// written to the response as the rule says.
    /// </summary>
    public class AspNetDataflowTests
    {
        private readonly ReportedFindings _reporter = new ReportedFindings();
        private readonly AsyncLocalThreadDataContainer _threadDataContainer = new AsyncLocalThreadDataContainer();
        private readonly IContainer _container;

        public AspNetDataflowTests()
        {
            var builder = new ContainerBuilder().WithTelrarioConventions();
            new HttpModuleRegistrations().ConfigureContainer(builder);
            builder.RegisterInstance(_threadDataContainer).As<IThreadDataContainer>();
            builder.RegisterInstance(_reporter).As<IVulnerabilityReporter>();
            _container = builder.Build();
        }

        private IEnumerable<IDataflowActionCreator> Creators => _container.Resolve<IEnumerable<IDataflowActionCreator>>();

        private static CallbackMethodRule Callback(string name, string signature) =>
            new CallbackMethodRule(name, new CommonRuleDetails(signature), null, null, new StackDenylist(null));

        /// <summary>
        /// A request under analysis whose Request["next"] value the policy's source rule has tainted.
        /// </summary>
        private string TaintedRequestValue()
        {
            var assessContext = new AssessContext(_container.Resolve<ITraceMapFactory>());
            assessContext.HandleRequestStart();
            _threadDataContainer.ThreadData = new ThreadData
            {
                ShouldThreadBeAnalyzed = true,
                AssessContext = assessContext,
                Request = new RequestData("GET", 80, "http", "1.1", "/login", "next=/home", new ConcurrentDictionary<string, List<string>>(), new ConcurrentDictionary<string, List<string>>()),
                RequestActivity = new RequestActivity()
            };
            var runtime = _container.Resolve<IRuntimeUtil>();
            var policy = new AgentPolicyBuilder(runtime).AddAssessRulesFromXml(new PolicyResourceHelper(runtime).GetPolicyContent()).Build();
            var rule = policy.SigRules.OfType<SourceRule>().First(r => r.MethodSignature == "System.String System.Web.HttpRequest.get_Item(System.String)");
            var value = new string("/home\r\nSet-Cookie: a=b".ToCharArray());
            var context = new DataflowContext(value, null, new object[] { "next" }, null);
            Creators.Select(c => c.MakeActionFromRule(rule)).First(a => a != null).Execute(ref context);
            return value;
        }

        private void Call(IDataflowAction action, params object[] args)
        {
            var context = new DataflowContext(null, null, args, null);
            action.Execute(ref context);
        }

        [Fact]
        public void RedirectLocationSetFromTheRequest_IsReportedAsHeaderInjectionAndUnvalidatedRedirect()
        {
            var value = TaintedRequestValue();
            var creator = Creators.OfType<Clr4DataflowActionCreator>().Single();

            var action = creator.MakeActionFromRule(Callback(nameof(AspNetSetLocationCallbackAction), "void System.Web.HttpResponse.set_RedirectLocation(System.String)"));
            Call(Assert.IsType<AspNetSetLocationCallbackAction>(action), value);

            Assert.Equal(new[] { "header-injection", "unvalidated-redirect" }, _reporter.Findings.Select(f => f.RuleId));
        }

        /// <summary>
        /// A header callback reports a tainted Location header as an unvalidated redirect too, and
        /// any other header as header injection only.
        /// </summary>
        [Fact]
        public void LocationHeaderFromTheRequest_IsAlsoAnUnvalidatedRedirect()
        {
            var value = TaintedRequestValue();
            var action = Creators.OfType<Clr4DataflowActionCreator>().Single().MakeActionFromRule(Callback(nameof(AspNetAddHeaderCallbackAction), "void System.Web.HttpResponse.AddHeader(System.String,System.String)"));

            Call(action, "X-Next", value);
            Call(action, "Location", value);

            Assert.Equal(new[] { "header-injection", "header-injection", "unvalidated-redirect" }, _reporter.Findings.Select(f => f.RuleId));
        }

        /// <summary>
        /// The ASP.NET creator hands the route-coverage callbacks to its factory; an unknown callback gives none.
        /// </summary>
        [Fact]
        public void AspNetCreator_MakesTheMvcBindingCallbackFromItsRule()
        {
            var creator = Creators.OfType<AspNetDataflowActionCreator>().Single();

            Assert.IsType<MvcControllerActionBindingCallbackAction>(creator.MakeActionFromRule(Callback("MvcControllerActionBinding", "System.Web.Mvc.ActionDescriptor System.Web.Mvc.ControllerActionInvoker.FindAction(System.Web.Mvc.ControllerContext,System.Web.Mvc.ControllerDescriptor,System.String)")));
            Assert.Null(creator.MakeActionFromRule(Callback("Unknown", "void X.Y()")));
        }

        /// <summary>
        /// A header name the request built at run time is tracked, though a string with its text
        /// is interned elsewhere.
        /// </summary>
        [Fact]
        public void HeaderNameFromTheRequest_IsTrackedThoughItsTextIsInterned()
        {
            TaintedRequestValue();
            var runtime = _container.Resolve<IRuntimeUtil>();
            var policy = new AgentPolicyBuilder(runtime).AddAssessRulesFromXml(new PolicyResourceHelper(runtime).GetPolicyContent()).Build();
            var rule = policy.SigRules.OfType<SourceRule>().First(r => r.MethodSignature == "System.Collections.Specialized.NameValueCollection System.Web.HttpRequest.get_Headers()");
            var name = new string("Host".ToCharArray());
            var context = new DataflowContext(new NameValueCollection { { name, "shop" } }, null, new object[0], null);

            Creators.Select(c => c.MakeActionFromRule(rule)).First(a => a != null).Execute(ref context);

            Assert.True(_threadDataContainer.ThreadData.AssessContext.TraceMap.IsTracked(name));
        }

        /// <summary>
        /// The validator reflector finds BaseValidator's members from an application's own
        /// RangeValidator subclass.
        /// </summary>
        [Fact]
        public void ValidatorReflector_InitializesFromAnApplicationsValidatorSubclass()
        {
            var context = new DataflowContext(null, new ShopRangeValidator(), new object[0], null);

            Assert.True(new LanlaTra.Product.Assess.Dataflow.Control.AspNet.AspNetValidatorReflector().Initialize(ref context));
        }

        private sealed class ShopRangeValidator : System.Web.UI.WebControls.RangeValidator
        {
        }
    }
}
