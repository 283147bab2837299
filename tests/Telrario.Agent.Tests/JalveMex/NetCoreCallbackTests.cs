using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Autofac;
using DalteNo;
using DalteNo.Autofac;
using DalteNo.Configurations;
using DalteNo.Policy.Dataflow;
using DalteNo.Registries;
using JalveMex.Framework;
using JalveMex.Product.Assess;
using JalveMex.Product.Assess.RouteCoverage.DelegateEndpoints;
using JalveMex.Registries;
using LanlaTra;
using LanlaTra.Assess.Tests;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Profiler;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Reporting;
using LanlaTra.Registries;
using LanlaTra.Sensors.Model;
using LanlaTra.Startup;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.RazorPages.Infrastructure;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;
using Telrario.Profiler;
using Telrario.TeamServer.Registries;
using Xunit;

namespace JalveMex.Tests
{
    /// <summary>
    /// The .NET Core agent's callbacks as its start sets them up (the container of the registries
    /// TelrarioStartupFilter adds; the policy from IPolicyProvider, the action map, the sensor
    /// plugins filling the profiler stand-in's delegates, the policy exported to the stand-in), each
    /// called as the profiler's rewritten method calls it, InstrumentationContainer.Call.
    /// </summary>
    public sealed class NetCoreCallbackFixture : IDisposable
    {
        private static readonly string[] Settings =
        {
            "TELRARIO__AGENT__DOTNET__SECRET__INSTRUMENTATION_CONTAINER_CLASS=" + InstrumentationContainer.AssemblyQualifiedName,
            "TELRARIO__ASSESS__ENABLE=true",
            "TELRARIO_CORECLR_INSTALL_DIRECTORY=" + AppContext.BaseDirectory,
        };

        public NetCoreCallbackFixture()
        {
            foreach (var setting in Settings)
            {
                Environment.SetEnvironmentVariable(setting.Split('=')[0], setting.Substring(setting.IndexOf('=') + 1));
            }

            var builder = new ContainerBuilder().WithTelrarioConventions();
            builder.AddRegistry<CommonRegistry>().AddRegistry<ConfigurationRegistry>().AddRegistry<SensorsRegistry>()
                .AddRegistry<SensorsNetCoreRegistry>().AddRegistry<SemanticSqlAnalysisRegistry>().AddRegistry<MessageClientRegistry>()
                .AddRegistry<TeamServerRegistry>().AddRegistry<MediatorRegistry>().AddRegistry<AssessRegistry>()
                .AddRegistry<ProtectRegistry>().AddRegistry<TelemetryRegistry>();
            builder.RegisterInstance(new StartupContext { ApplicationName = "shop", ApplicationRootPath = AppContext.BaseDirectory });
            builder.RegisterInstance(_threadData).As<IThreadDataContainer>();
            // The findings stay here instead of going to the server.
            builder.RegisterInstance(Findings).As<IVulnerabilityReporter>();
            Container = builder.Build();

            // ComponentInitializer's and SensorsInitializer's last steps: the action map, the sensor plugins, the export.
            Calls = new ContainerRuleCalls(Container, _threadData);
            foreach (var plugin in Container.Resolve<IEnumerable<ISensorPlugin>>())
            {
                plugin.Initialize();
            }

            Policy = Container.Resolve<IPolicyProvider>().GetPolicy();
            Container.Resolve<IPolicyExporter>().ExportPolicyToProfiler(Policy);
        }

        private readonly AsyncLocalThreadDataContainer _threadData = new AsyncLocalThreadDataContainer();

        /// <summary>The rule actions of the start's action map, called as the event controller calls them.</summary>
        internal ContainerRuleCalls Calls { get; }

        public IContainer Container { get; }

        internal ReportedFindings Findings { get; } = new ReportedFindings();

        public AgentPolicy Policy { get; }

        /// <summary>The method the policy's callback of this name watches.</summary>
        public CallbackMethodRule Callback(string name) => Policy.SigRules.OfType<CallbackMethodRule>().Single(r => r.Name == name);

        /// <summary>A request under analysis on this thread, as TelrarioMiddleware starts one.</summary>
        public RequestActivity StartRequest()
        {
            Calls.StartRequest();
            return _threadData.ThreadData.RequestActivity;
        }

        /// <summary>A query value of the request, tainted by the middleware's source processor.</summary>
        public string Tainted(string value)
        {
            var request = new DefaultHttpContext().Request;
            request.QueryString = QueryString.Create("q", value);
            Container.Resolve<ISourceProcessor>().AddSources(request);
            return request.Query["q"].ToString();
        }

        /// <summary>The tags the request's trace map holds for this object.</summary>
        public HashSet<EventTag> Tags(object tracked) =>
            _threadData.ThreadData.AssessContext.TraceMap.TryGetValue(tracked, out var trace) ? trace.TopEvent.TagRanges.GetTags() : null;

        public void Dispose()
        {
            Container.Dispose();
            foreach (var setting in Settings)
            {
                Environment.SetEnvironmentVariable(setting.Split('=')[0], null);
            }
        }
    }

    [Collection("environment")]
    public class NetCoreCallbackTests : IClassFixture<NetCoreCallbackFixture>
    {
        private readonly NetCoreCallbackFixture _agent;

        public NetCoreCallbackTests(NetCoreCallbackFixture agent) => _agent = agent;

        public class ShopController : Controller
        {
            public string Add(int id) => "added";
        }

        public class Order
        {
            public string Note { get; set; }
        }

        public class CartPage : PageModel
        {
            public void OnPost(int id)
            {
            }
        }

        /// <summary>
        /// Each name the factories switch on: the stand-in gives its method the rule's actionId, and
        /// the start's action map hands that id the name's own action.
        /// </summary>
        [Theory]
        [InlineData("RouteCoverage_NetCore_Mvc", "NetCoreCallbackAction")]
        [InlineData("RouteCoverage_NetCore_RazorPages", "NetCoreCallbackAction")]
        [InlineData("RouteCoverage_NetCore_GraphQL", "NetCoreCallbackAction")]
        [InlineData("RazorTextEncoders", "RazorTextEncoderAction")]
        [InlineData("RazorTextEncodeToWriters", "RazorTextEncodeToWriterAction")]
        [InlineData("XmlSerializerCallbackAction", "XmlSerializerCallbackAction")]
        [InlineData("MongoDbComponent", "MongoDbComponentAction")]
        [InlineData("HtmlSanitizer7Callback", "HtmlSanitizer7Callback")]
        [InlineData("HtmlSanitizer8Callback", "HtmlSanitizer8Callback")]
        [InlineData("RouteDiscovery_NetCore_DelegateEndpoint", "DelegateEndpointsRouteDiscoveryAction")]
        [InlineData("SsrfWebServiceCallbackAction", "SsrfWebServiceCallbackAction")]
        public void Each_callback_reaches_its_own_action(string name, string action)
        {
            var rule = _agent.Callback(name);

            var id = Assert.Single(InstrumentationContainer.ActionIds(rule.MethodSignature).Sensors);
            Assert.Equal(rule.ActionId, id);
            Assert.Equal(action, _agent.Container.Resolve<SensorsInitState>().RuleActionMap.GetRuleActionForId(id).Action.GetType().Name);
        }

        /// <summary>The MVC and Razor Pages invokers, called where the rewritten method calls the sensor, give the request its route.</summary>
        [Theory]
        [InlineData("RouteCoverage_NetCore_Mvc", "_controllerContext", "ShopController.Add(System.Int32 id)")]
        [InlineData("RouteCoverage_NetCore_RazorPages", "_handler", "CartPage.OnPost(System.Int32 id)")]
        public void The_action_invokers_give_the_observed_route(string name, string field, string route)
        {
            var rule = _agent.Callback(name);
            var invokerType = (name.EndsWith("Mvc") ? typeof(ControllerContext) : typeof(PageContext)).Assembly.GetType(rule.SigInfo.ClassType);
            Assert.NotNull(invokerType.GetMethod(rule.SigInfo.MethodName, BindingFlags.Instance | BindingFlags.NonPublic));
            var invoker = RuntimeHelpers.GetUninitializedObject(invokerType);
            invokerType.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(invoker, name.EndsWith("Mvc")
                ? new ControllerContext { ActionDescriptor = new ControllerActionDescriptor { MethodInfo = typeof(ShopController).GetMethod(nameof(ShopController.Add)) } }
                : new HandlerMethodDescriptor { MethodInfo = typeof(CartPage).GetMethod(nameof(CartPage.OnPost)) });
            var activity = _agent.StartRequest();

            InstrumentationContainer.Call(rule.MethodSignature, invoker, Array.Empty<object>(), () => Task.CompletedTask);

            Assert.True(activity.TryGetSupplementalData(FindingProperties.ObservedRouteSignature, out var signature));
            Assert.Contains(route, signature);
        }

        /// <summary>Razor's encoders tag what they encode by their own kind; the null encoder tags nothing.</summary>
        [Fact]
        public void The_razor_encoders_tag_the_encoded_text()
        {
            var encode = _agent.Callback("RazorTextEncoders").MethodSignature;
            var encodeToWriter = _agent.Callback("RazorTextEncodeToWriters").MethodSignature;
            _agent.StartRequest();
            var input = _agent.Tainted("<b>x</b>");

            var html = InstrumentationContainer.Call(encode, HtmlEncoder.Default, new object[] { input }, () => HtmlEncoder.Default.Encode(input));
            var url = InstrumentationContainer.Call(encode, UrlEncoder.Default, new object[] { input }, () => UrlEncoder.Default.Encode(input));
            var raw = InstrumentationContainer.Call(encode, NullHtmlEncoder.Default, new object[] { input }, () => NullHtmlEncoder.Default.Encode(input));
            // The writer's text is replaced by the copy the sensor returns, as the rewritten method's entry does.
            var id = Assert.Single(InstrumentationContainer.ActionIds(encodeToWriter).Sensors);
            var written = InstrumentationContainer.SensorEventWithReturnDelegate(id, null, JavaScriptEncoder.Default, new object[] { new System.IO.StringWriter(), input }, null);

            Assert.Contains(EventTag.HtmlEncoded, _agent.Tags(html));
            Assert.Contains(EventTag.UrlEncoded, _agent.Tags(url));
            Assert.DoesNotContain(EventTag.HtmlEncoded, _agent.Tags(raw));
            Assert.Equal(input, written);
            Assert.Contains(EventTag.JavascriptEncoded, _agent.Tags(written));
        }

        /// <summary>A request message to a URL from the request is an ssrf finding and a web service the application uses.</summary>
        [Fact]
        public void A_request_message_to_a_tainted_url_is_an_ssrf_finding_and_a_web_service()
        {
            var ctor = _agent.Callback("SsrfWebServiceCallbackAction").MethodSignature;
            var activity = _agent.StartRequest();
            var url = _agent.Tainted("http://inventory.local/items");

            InstrumentationContainer.Call(ctor, null, new object[] { HttpMethod.Get, url }, () => new HttpRequestMessage(HttpMethod.Get, url));

            Assert.True(activity.TryGetSupplementalData(FindingProperties.WebServiceComponent, out var service));
            Assert.Equal("http://inventory.local/items", service);
            Assert.Contains(_agent.Findings.Findings, f => f.RuleId == "ssrf");
        }

        /// <summary>The creator's named sources: a form the request's body gives, and a model an MVC input formatter reads.</summary>
        [Fact]
        public void The_read_form_and_the_formatted_model_are_sources()
        {
            var setForm = _agent.Policy.SigRules.Single(r => r.Name == "SetRequestForm").MethodSignature;
            var readBody = _agent.Policy.SigRules.Single(r => r.Name == "MVC Input Formatters").MethodSignature;
            _agent.StartRequest();
            var form = new FormCollection(new Dictionary<string, StringValues> { ["note"] = new string("leave at door".ToCharArray()) });
            var feature = new FormFeature(new DefaultHttpContext().Request);
            var order = new Order { Note = new string("ring twice".ToCharArray()) };

            InstrumentationContainer.Call(setForm, feature, new object[] { form }, () => feature.Form = form);
            // The task's result, as the agent's task wrapper hands it to the sensor.
            InstrumentationContainer.Call(readBody, new SystemTextJsonInputFormatter(new JsonOptions(), null), new object[] { null }, () => InputFormatterResult.Success(order));

            Assert.Contains(EventTag.Untrusted, _agent.Tags((string)form["note"]));
            Assert.Contains(EventTag.Untrusted, _agent.Tags(order.Note));
        }

        /// <summary>A request body the network hands over a few bytes per read.</summary>
        private sealed class TrickleStream : System.IO.MemoryStream
        {
            public TrickleStream(byte[] data) : base(data) { }

            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, System.Threading.CancellationToken cancellationToken) =>
                base.ReadAsync(buffer, offset, Math.Min(count, 3), cancellationToken);

            public override ValueTask<int> ReadAsync(Memory<byte> buffer, System.Threading.CancellationToken cancellationToken = default) =>
                base.ReadAsync(buffer.Slice(0, Math.Min(buffer.Length, 3)), cancellationToken);
        }

        /// <summary>A body that arrives in pieces is captured whole.</summary>
        [Fact]
        public void A_request_body_read_in_pieces_is_captured_whole()
        {
            var body = System.Text.Encoding.UTF8.GetBytes("note=leave at door");
            var context = new DefaultHttpContext();
            context.Request.Method = "POST";
            context.Request.ContentLength = body.Length;
            context.Request.Body = new TrickleStream(body);

            var request = new RequestContextHelpersNetCore(null).CreateFromHttpRequest(context.Request, true).Result;

            Assert.Equal(body, request.BodyBytes);
        }

        /// <summary>Building a minimal API's endpoints signals the started application's build context, where route discovery waits.</summary>
        [Fact]
        public void Building_the_delegate_endpoints_signals_the_application()
        {
            var rule = _agent.Callback("RouteDiscovery_NetCore_DelegateEndpoint");
            var app = WebApplication.CreateBuilder().Build();
            app.MapGet("/items", () => "items");
            var source = ((IEndpointRouteBuilder)app).DataSources.Single();
            Assert.Equal(rule.SigInfo.ClassType, source.GetType().FullName);
            var buildContext = _agent.Container.Resolve<IApplicationBuildContext>();
            buildContext.InitializeFromApplicationBuilder(app);
            buildContext.OnApplicationStarted();
            IApplicationBuildContext signalled = null;
            _agent.Container.Resolve<IDelegateEndpointsBuildContext>().DelegateEndpointsBuilt += (_, e) => signalled = e.BuildContext;
            // Routing builds the endpoints when it matches the first request.
            _agent.StartRequest();

            InstrumentationContainer.Call(rule.MethodSignature, source, Array.Empty<object>(), () => source.Endpoints);

            Assert.Same(buildContext, signalled);
        }
    }
}
