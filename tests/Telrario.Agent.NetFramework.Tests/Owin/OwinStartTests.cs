using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using DalteNo;
using DalteNo.Autofac;
using DalteNo.Configurations;
using DalteNo.Registries;
using EvraRel.Reflection;
using LanlaTra.AspNet.Registries;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Owin.Framework;
using LanlaTra.Owin.Product.Assess.Dataflow;
using LanlaTra.Owin.Product.Assess;
using LanlaTra.Owin.Product.Protect;
using LanlaTra.Owin.Registries;
using LanlaTra.Owin.RouteCoverage;
using LanlaTra.Model;
using LanlaTra.Registries;
using LanlaTra.RouteCoverage;
using LanlaTra.Utilities;
using LanlaTraNetFramework.Product.Assess.Dataflow;
using LanlaTraNetFramework.Registries;
using Microsoft.Owin;
using Microsoft.Owin.Builder;
using Owin;
using Telrario.Agent.NetFramework.Tests.DalvaRia;
using Telrario.LocalClient.Registries;
using Telrario.TeamServer.Registries;
using Xunit;

namespace Telrario.Agent.NetFramework.Tests.Owin
{
    /// <summary>
    /// The OWIN host and its middleware from the container TelrarioStartupEntryPoints has
    /// TelrarioHostBuilder build (its registries, the host, the startup context).
    /// </summary>
    [Collection("owin-environment")]
    public class OwinStartTests
    {
        [CollectionDefinition("owin-environment", DisableParallelization = true)]
        public class EnvironmentCollection
        {
        }

        private static IContainer BuildStartContainer(Action<ContainerBuilder> testRegistrations = null)
        {
            var builder = new ContainerBuilder().WithTelrarioConventions();
            builder.RegisterType<TelrarioOwinHost>().AsSelf().SingleInstance();
            builder.Register(_ => new StartupContext { ApplicationName = "OwinShop", ApplicationRootPath = Path.GetTempPath(), WebRootPath = Path.GetTempPath(), ServerExecutablePath = "mono", EnvironmentName = "production", VirtualRootPath = "/" });
            builder.AddRegistry<CommonRegistry>().AddRegistry<ConfigurationRegistry>().AddRegistry<SensorsRegistry>().AddRegistry<SemanticSqlAnalysisRegistry>()
                .AddRegistry<SensorsLocalClientRegistry>().AddRegistry<MessageClientRegistry>().AddRegistry<TeamServerRegistry>().AddRegistry<SensorsNetFrameworkRegistry>().AddRegistry<OwinRegistry>()
                .AddRegistry<OwinAssessRegistry>().AddRegistry<OwinProtectRegistry>().AddRegistry<MediatorRegistry>().AddRegistry<TelemetryRegistry>();
            testRegistrations?.Invoke(builder);
            return builder.Build();
        }

        /// <summary>
        /// The OWIN example (examples/owin, built with the solution) run under mono by the README's
        /// command: its startup calls TelrarioStartupEntryPoints.OnAppBuilderBuild, the agent starts
        /// with the profiler's part from stubs/Profiler, and its middleware, first in the pipeline,
        /// sees the request (its User-Agent) and the response (JSON, without the security headers);
        /// the agent reports both, and the Web API route the request took, to the TeamServer stand-in.
        /// </summary>
        [Fact]
        public void ExampleStartsTheAgentWhichReportsTheRequestAndItsResponse()
        {
            var root = Path.Combine(StandIn.RepositoryRoot(), "examples", "owin");
            var exe = Directory.GetFiles(Path.Combine(root, "bin"), "OwinExample.exe", SearchOption.AllDirectories).First();
            var port = StandIn.FreePort();
            using (var standIn = new StandIn())
            {
                var startInfo = new ProcessStartInfo("mono", $"\"{exe}\" {port}") { UseShellExecute = false, RedirectStandardOutput = true };
                startInfo.EnvironmentVariables["TELRARIO_CONFIG_PATH"] = Path.Combine(root, "telrario_security.yaml");
                startInfo.EnvironmentVariables["TELRARIO__API__URL"] = standIn.Url;
                startInfo.EnvironmentVariables["TELRARIO__AGENT__POLLING__APP_ACTIVITY_MS"] = "10000";
                using (var app = Process.Start(startInfo))
                {
                    try
                    {
                        var listening = app.StandardOutput.ReadLineAsync();
                        Assert.True(listening.Wait(60000) && listening.Result.StartsWith("Listening"), "the example listens");
                        using (var client = new WebClient())
                        {
                            client.Headers[HttpRequestHeader.UserAgent] = "owin-start-test";
                            Assert.Equal("[\"item\",\"abc\"]", client.DownloadString($"http://127.0.0.1:{port}/api/items?name=abc"));
                        }

                        bool Received(string path, params string[] parts) => standIn.WaitFor(m => m.Contains(path) && parts.All(m.Contains));

                        Assert.True(Received("/api/ng/applications/create", "OwinExample"), "application create");
                        Assert.True(Received("/api/ng/activity/application", "owin-start-test", "JSON"), "the request and its JSON response in the activity");
                        Assert.True(Received("/api/ng/traces", "xcontenttype-header-missing"), "the response's finding");
                        Assert.True(Received("/inventory", "/api/Items", "ItemsController.Get"), "the Web API route found in the app's configuration");
                        // The policy's WebApiInvokeAction callback, reached through the example's watched action invoker.
                        Assert.True(Received("/observed", "\"/api/items\"", "OwinExample.ItemsController.Get(System.String name)"), "the observed route");
                    }
                    finally
                    {
                        app.Kill();
                        app.WaitForExit();
                    }
                }
            }
        }

        [Fact]
        public void HostCreatesItsMiddlewareFromTheStartRegistries()
        {
            using (var container = BuildStartContainer())
            {
                Assert.NotNull(container.Resolve<TelrarioOwinHost>().CreateMiddleware(null));
                // The steps TelrarioOwinMiddleware chains, as the OWIN registries give them.
                Assert.IsType<AssessAnalysisMiddleware>(container.Resolve<IAssessAnalysisMiddleware>());
                Assert.IsType<ProtectAnalysisMiddleware>(container.Resolve<IProtectAnalysisMiddleware>());
                Assert.IsType<OwinRequestAnalysisDecider>(container.Resolve<IOwinRequestAnalysisDecider>());
                // The .NET Framework dataflow (the policy's rules and callbacks), then the OWIN one (XXE triggers,
                // task propagators), as the action map's creators.
                Assert.Equal(new[] { typeof(NetFrameworkDataflowActionCreator), typeof(Clr4DataflowActionCreator) },
                    container.Resolve<IEnumerable<IDataflowActionCreator>>().Select(c => c.GetType()));
                Assert.Contains(container.Resolve<IEnumerable<IRouteDiscoverer>>(), d => d is WebApiRouteDiscoverer);
                // One build context per middleware scope, all reported to the one global context.
                Assert.Single(container.Resolve<IGlobalApplicationBuildContext>().GetBuildContexts());
            }
        }

        /// <summary>
        /// Under `dotnet test` the test host's netstandard.dll forwards ValueTuple to its own
        /// System.ValueTuple (Mono's and the .NET Framework's forward it to mscorlib), so
        /// ProtectAnalysisMiddleware's call of IProtectManager.OnParametersResolved, whose
        /// signature holds a tuple, does not bind here; this step stands in for it and goes on.
        /// </summary>
        private sealed class NextProtectStep : IProtectAnalysisMiddleware
        {
            public Task Process(NextAnalysisDelegate next, IOwinContext context, ResponseCaptureDecision responseCaptureDecision, Func<IDictionary<string, object>, Task> app)
                => next(context, responseCaptureDecision, app);
        }

        [Fact]
        public async Task MiddlewareSeesTheRequestAndItsResponse()
        {
            Environment.SetEnvironmentVariable("TELRARIO__API__URL", "http://127.0.0.1:9");
            Environment.SetEnvironmentVariable("TELRARIO__ASSESS__ENABLE", "true");
            Environment.SetEnvironmentVariable("TELRARIO__AGENT__DOTNET__SECRET__TESTING_FINDING_RESULTS", "true");
            try
            {
                using (var container = BuildStartContainer(b => b.RegisterType<NextProtectStep>().As<IProtectAnalysisMiddleware>()))
                {
                    var seen = new List<IReadOnlyDictionary<string, string>>();
                    container.Resolve<TestUtilityCallbackContainer>().RegisterCallback(seen.Add);
                    var middleware = container.Resolve<TelrarioOwinHost>().CreateMiddleware(null);

                    // The application, then the agent's middleware put first as the entry point puts it.
                    var app = new AppBuilder();
                    app.Run(context =>
                    {
                        context.Response.ContentType = "application/json";
                        return context.Response.WriteAsync("[\"item\"]");
                    });
                    var accessor = new AppBuilderAccessor(app);
                    Func<Func<IDictionary<string, object>, Task>, Func<IDictionary<string, object>, Task>> step = next => environment => middleware.Invoke(next, environment);
                    accessor.Middleware.Insert(0, accessor.ToMiddlewareFactory(step, new object[0]));
                    var pipeline = (Func<IDictionary<string, object>, Task>)app.Build(typeof(Func<IDictionary<string, object>, Task>));

                    var body = new MemoryStream();
                    await pipeline(new Dictionary<string, object>
                    {
                        ["owin.RequestMethod"] = "GET", ["owin.RequestScheme"] = "http", ["owin.RequestPathBase"] = "", ["owin.RequestPath"] = "/api/items",
                        ["owin.RequestQueryString"] = "name=abc", ["owin.RequestProtocol"] = "HTTP/1.1", ["owin.RequestBody"] = Stream.Null,
                        ["owin.RequestHeaders"] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase) { ["Host"] = new[] { "127.0.0.1" } },
                        ["owin.ResponseHeaders"] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase), ["owin.ResponseBody"] = body,
                        ["owin.CallCancelled"] = CancellationToken.None, ["server.OnSendingHeaders"] = new Action<Action<object>, object>((callback, state) => { }),
                        ["server.LocalPort"] = "80", ["server.RemoteIpAddress"] = "127.0.0.1",
                    });

                    // The application answered, and the agent analysed that request and its JSON response.
                    Assert.Equal("[\"item\"]", Encoding.UTF8.GetString(body.ToArray()));
                    var request = Assert.Single(seen);
                    Assert.Equal("/api/items", request["request-uri"]);
                    Assert.Contains("json", request["technologies"], StringComparison.OrdinalIgnoreCase);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("TELRARIO__API__URL", null);
                Environment.SetEnvironmentVariable("TELRARIO__ASSESS__ENABLE", null);
                Environment.SetEnvironmentVariable("TELRARIO__AGENT__DOTNET__SECRET__TESTING_FINDING_RESULTS", null);
            }
        }
    }
}
