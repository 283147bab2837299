using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Autofac;
using DalteNo;
using DalteNo.Autofac;
using DalteNo.Policy.Dataflow;
using DalteNo.Utilities;
using LanlaTra;
using LanlaTra.Assess.Tests;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Profiler;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Reporting;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Startup;
using MongoDB.Driver;
using Telrario.Agent.NetFramework.Tests.AspNet;
using Telrario.Profiler;
using Xunit;

namespace Telrario.Agent.NetFramework.Tests.Callbacks
{
    /// <summary>
    /// The callbacks the shipped Policy.xml names, as the ASP.NET start runs them: TelrarioHttpModule's
    /// registrations, the embedded policy exported to the profiler stand-in, the action map built from it
    /// and the sensor plugins filling the stand-in's delegate fields; each watched method is called
    /// through InstrumentationContainer.Call, as its rewrite calls it.
    /// </summary>
    [Collection("owin-environment")]
    public sealed class PolicyCallbackTests : IDisposable
    {
        private static readonly string[] Settings =
        {
            "TELRARIO__API__URL", "TELRARIO__ASSESS__ENABLE", "TELRARIO__AGENT__DOTNET__SECRET__INSTRUMENTATION_CONTAINER_CLASS", "TELRARIO_INSTALL_DIRECTORY",
        };

        private readonly ReportedFindings _reporter = new ReportedFindings();
        private readonly AsyncLocalThreadDataContainer _threadData = new AsyncLocalThreadDataContainer();
        private readonly IContainer _container;

        public PolicyCallbackTests()
        {
            var values = new[] { "http://127.0.0.1:9", "true", InstrumentationContainer.AssemblyQualifiedName, AppDomain.CurrentDomain.BaseDirectory };
            for (var i = 0; i < Settings.Length; i++)
            {
                Environment.SetEnvironmentVariable(Settings[i], values[i]);
            }

            var builder = new ContainerBuilder().WithTelrarioConventions();
            new HttpModuleRegistrations().ConfigureContainer(builder);
            // The site as xsp serves it at "/" (outside a host, HttpRuntime has no virtual path).
            builder.Register(_ => new StartupContext { ApplicationName = "Site", ApplicationRootPath = Path.GetTempPath(), WebRootPath = Path.GetTempPath(), ServerExecutablePath = "mono", VirtualRootPath = "/" });
            builder.RegisterInstance(_threadData).As<IThreadDataContainer>();
            builder.RegisterInstance(_reporter).As<IVulnerabilityReporter>();
            _container = builder.Build();

            var runtime = _container.Resolve<IRuntimeUtil>();
            var policy = new AgentPolicyBuilder(runtime).AddAssessRulesFromXml(new PolicyResourceHelper(runtime).GetPolicyContent()).Build();
            _container.Resolve<IPolicyExporter>().ExportPolicyToProfiler(policy);
            _container.Resolve<IActionMapCreator>().SetupMap(policy);
            foreach (var plugin in _container.Resolve<IEnumerable<ISensorPlugin>>())
            {
                plugin.Initialize();
            }
        }

        public void Dispose()
        {
            _container.Dispose();
            foreach (var setting in Settings)
            {
                Environment.SetEnvironmentVariable(setting, null);
            }
        }

        /// <summary>An analysed request to /login whose parameter the policy's source rule taints.</summary>
        private string RequestValue(string value)
        {
            var assessContext = new AssessContext(_container.Resolve<ITraceMapFactory>());
            assessContext.HandleRequestStart();
            _threadData.ThreadData = new ThreadData
            {
                ShouldThreadBeAnalyzed = true, AssessContext = assessContext, RequestActivity = new RequestActivity(),
                Request = new RequestData("POST", 80, "http", "1.1", "/login", "next=x", new ConcurrentDictionary<string, List<string>>(), new ConcurrentDictionary<string, List<string>>()),
            };
            return InstrumentationContainer.Call("System.String System.Web.HttpRequest.get_Item(System.String)", null, new object[] { "next" }, () => new string(value.ToCharArray()));
        }

        /// <summary>
        /// Clr4DataflowActionCreator: a request value written as the Location header, by each of the
        /// four methods, is header injection and an unvalidated redirect.
        /// </summary>
        [Theory]
        [InlineData("AspNetAddHeaderCallbackAction", "void System.Web.HttpResponse.AddHeader(System.String,System.String)")]
        [InlineData("AspNetAppendHeaderCallbackAction", "void System.Web.HttpResponse.AppendHeader(System.String,System.String)")]
        [InlineData("AspNetSetHeaderCallbackAction", "void System.Web.HttpHeaderCollection.SetHeader(System.String,System.String,System.Boolean)")]
        [InlineData("AspNetSetLocationCallbackAction", "void System.Web.HttpResponse.set_RedirectLocation(System.String)")]
        public void HeaderCallbacks_ReportARequestValueWrittenAsLocation(string callback, string signature)
        {
            var next = RequestValue("/home\r\nX-A: b");
            var args = callback == "AspNetSetLocationCallbackAction" ? new object[] { next }
                : new object[] { "Location", next, false }.Take(signature.Count(c => c == ',') + 1).ToArray();

            InstrumentationContainer.Call(signature, null, args, () => true);

            Assert.Equal(new[] { "header-injection", "unvalidated-redirect" }, _reporter.Findings.Select(f => f.RuleId));
        }
        /// <summary>
        /// AspNetCallbackActionFactory, request input: a field that HttpValueCollection adds while
        /// the form collection is filled becomes a parameter of the request.
        /// </summary>
        [Fact]
        public void FormFieldAddedWhileTheFormIsFilled_IsARequestParameter()
        {
            var request = new HttpContext(new SimpleWorkerRequest("/", Path.GetTempPath(), "login", "", new StringWriter())).Request;
            InstrumentationContainer.AspnetEnterFillingFormCollectionDelegate(request);
            var form = new NameValueCollection();

            InstrumentationContainer.Call("void System.Collections.Specialized.NameValueCollection.Add(System.String,System.String)", form, new object[] { "user", "bob" }, () =>
            {
                form.Add("user", "bob");
                return true;
            });

            Assert.Equal(new[] { "bob" }, _threadData.ThreadData.Request.GetParameterValues("user"));
        }

        [ServiceContract]
        public interface IOrders
        {
            [OperationContract]
            string Get(int id);
        }

        public class Orders : IOrders
        {
            public string Get(int id) => "order " + id;
        }

        /// <summary>
        /// AspNetCallbackActionFactory, routes: the service host that ASP.NET hosting creates for an
        /// .svc file, on the first request to it, gives its service's operations as discovered routes.
        /// </summary>
        [Fact]
        public void ServiceHostCreatedForAnSvcFile_GivesItsOperationsAsRoutes()
        {
            _threadData.ThreadData = new ThreadData { ShouldThreadBeAnalyzed = true };
            InstrumentationContainer.Call("System.ServiceModel.ServiceHostBase System.ServiceModel.Activation.ServiceHostFactory.CreateServiceHost(System.String,System.Uri[])",
                null, new object[] { "~/Orders.svc", new Uri[0] }, () => new ServiceHost(typeof(Orders)));

            var routes = _container.Resolve<IDiscoveredRouteRepository>();
            Assert.True(SpinWait.SpinUntil(() => routes.GetRouteCount() > 0, 10000), "routes discovered");
            var route = Assert.Single(routes.GetUnreportedRoutes());
            Assert.Equal("/Orders.svc", route.Url);
            Assert.Contains("Orders.Get(System.Int32 id)", route.Signature);
        }
        /// <summary>
        /// CallbackActionFactory, control: HtmlSanitizer's result (default configuration) keeps the
        /// input's trace, tagged HTML-encoded.
        /// </summary>
        [Fact]
        public void SanitizedRequestValue_IsTaggedHtmlEncoded()
        {
            var input = RequestValue("<b>hi</b><script>alert(1)</script>");
            var sanitizer = new Ganss.Xss.HtmlSanitizer();

            var clean = InstrumentationContainer.Call("System.String Ganss.Xss.HtmlSanitizer.Sanitize(System.String,System.String,AngleSharp.IMarkupFormatter)",
                sanitizer, new object[] { input, "", null }, () => sanitizer.Sanitize(input));

            Assert.Equal("<b>hi</b>", clean);
            Assert.True(_threadData.ThreadData.AssessContext.TraceMap.TryGetValue(clean, out var trace), "the result is tracked");
            Assert.Contains(EventTag.HtmlEncoded, trace.TopEvent.TagRanges.GetTags());
        }

        /// <summary>
        /// CallbackActionFactory, inventory: a MongoDB client made during a request adds its servers
        /// to the request's architecture components.
        /// </summary>
        [Fact]
        public void MongoClientMadeDuringARequest_IsAnArchitectureComponent()
        {
            RequestValue("x");
            var settings = new MongoClientSettings { Server = new MongoServerAddress("127.0.0.1", 27017) };
            // The constructor's rewrite calls the sensors at its end, with the new client as this.
            var client = new MongoClient(settings);

            InstrumentationContainer.Call("void MongoDB.Driver.MongoClient..ctor(MongoDB.Driver.MongoClientSettings)", client, new object[] { settings }, () => client);

            var component = Assert.Single(_threadData.ThreadData.RequestActivity.InventoryComponents);
            Assert.Equal(new[] { "db", "MongoDB", "127.0.0.1:27017" }, new[] { component.Type, component.Vendor, component.Url });
        }
        /// <summary>
        /// CallbackActionFactory, LoggerCallback: the agent's log (at DEBUG) gets the call with its
        /// arguments.
        /// </summary>
        [Fact]
        public void LoggedMethod_IsWrittenToTheAgentLog()
        {
            var logs = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "callback-logs-" + Guid.NewGuid())).FullName;
            DalteNo.Logs.NLogManager.ConfigureAndReload("Callbacks", logs);
            DalteNo.Logs.NLogManager.ReconfigureLogLevelAndReload("DEBUG");
            RequestValue("x");

            InstrumentationContainer.Call("void System.Web.HttpServerUtility.Transfer(System.String)", null, new object[] { "/next.aspx" }, () => true);

            // The agent's file target writes asynchronously; the reads share the file for writing, since under
            // Mono a read that denies it makes the writer's open fail, and NLog drops that line.
            string Read(string file)
            {
                using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                {
                    return reader.ReadToEnd();
                }
            }
            string Log() => string.Concat(Directory.GetFiles(logs, "*", SearchOption.AllDirectories).Select(Read));
            Assert.True(SpinWait.SpinUntil(() => Log().Contains("ParamArray: '[System.String]/next.aspx'"), 10000), Log());
            Assert.Contains("MethodSignature: 'void System.Web.HttpServerUtility.Transfer(System.String)'", Log());
        }
    }
}
