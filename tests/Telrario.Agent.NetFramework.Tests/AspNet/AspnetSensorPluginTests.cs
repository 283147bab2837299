using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using Autofac;
using DalteNo.Autofac;
using LanlaTra;
using LanlaTra.AspNet;
using LanlaTra.AspNet.Framework.Pipeline.Listeners;
using LanlaTra.AspNet.Framework.Threading;
using LanlaTra.AspNet.Pipeline.Listeners;
using LanlaTra.Instrumentation;
using LanlaTra.Model;
using Xunit;

namespace Telrario.Agent.NetFramework.Tests.AspNet
{
    /// <summary>
    /// The ASP.NET sensor plugin as the ASP.NET start registers it (TelrarioHttpModule's
    /// Configure): Initialize fills the profiler container's delegate fields, and the WCF message
    /// hook hands the WCF thread the request data of its request.
    /// </summary>
    [Collection("owin-environment")]
    public class AspnetSensorPluginTests
    {
        /// <summary>The profiler's container class: the delegate fields the plugin fills.</summary>
        public static class Container
        {
            public static Action<object> AspnetEnterFillingFormCollectionDelegate;
            public static Action<object> AspnetLeaveFillingFormCollectionDelegate;
            public static Action<object> AspnetRenderControlEnterDelegate;
            public static Action<object> AspnetRenderControlLeaveDelegate;
            public static Action<object> AspnetAssociateWithCurrentThreadDelegate;
            public static Action<object> AspnetWcfProcessMessageDelegate;
            public static Func<bool> StartAnalysisSkipDelegate;
            public static Action StopAnalysisSkipDelegate;
        }

        private static readonly string[] Settings =
        {
            "TELRARIO__API__URL", "TELRARIO__ASSESS__ENABLE", "TELRARIO__AGENT__DOTNET__SECRET__INSTRUMENTATION_CONTAINER_CLASS"
        };

        private static void WithPlugin(Action<IContainer, ISensorPlugin> test)
        {
            Environment.SetEnvironmentVariable(Settings[0], "http://127.0.0.1:9");
            Environment.SetEnvironmentVariable(Settings[1], "true");
            Environment.SetEnvironmentVariable(Settings[2], typeof(Container).AssemblyQualifiedName);
            try
            {
                var builder = new ContainerBuilder().WithTelrarioConventions();
                new HttpModuleRegistrations().ConfigureContainer(builder);
                using (var container = builder.Build())
                {
                    var plugin = container.Resolve<System.Collections.Generic.IEnumerable<ISensorPlugin>>().OfType<AspnetSensorPlugin>().Single();
                    plugin.Initialize();
                    test(container, plugin);
                }
            }
            finally
            {
                foreach (var setting in Settings)
                {
                    Environment.SetEnvironmentVariable(setting, null);
                }
            }
        }

        private static HttpContext NewContext() =>
            new HttpContext(new SimpleWorkerRequest("/", Path.GetTempPath(), "svc.svc", "a=1", new StringWriter()));

        [Fact]
        public void WcfMessageHookAssociatesTheRequestWithTheCurrentThread()
        {
            WithPlugin((container, plugin) =>
            {
                var context = NewContext();
                var threadDataContainer = container.Resolve<IThreadDataContainer>();
                threadDataContainer.ClearThreadData();

                // As the instrumented WCF code calls it, on the thread that processes the message.
                Container.AspnetWcfProcessMessageDelegate(context);

                // The request's data is kept under its HttpRequest, the key the pipeline uses, and
                // this thread now works with it.
                Assert.True(container.Resolve<IThreadContextMap>().TryGetValue(context.Request, out var threadContext));
                Assert.NotNull(threadContext.Request);
                Assert.True(threadDataContainer.ThreadData.ShouldThreadBeAnalyzed);
                Assert.Same(threadContext.Request, threadDataContainer.ThreadData.Request);
                // Mono's System.Web has no System.Web.ThreadContext: that hook is bound and does nothing.
                Container.AspnetAssociateWithCurrentThreadDelegate(new object());
                threadDataContainer.ClearThreadData();
            });
        }

        [Fact]
        public void PipelineEventsReachTheEventPublishersSubscribers()
        {
            WithPlugin((container, plugin) =>
            {
                var begun = 0;
                container.Resolve<IAspNetEventPublisher>().OnBeginRequest += (sender, e) => begun++;

                // As the pipeline raises it on its listeners.
                container.Resolve<System.Collections.Generic.IEnumerable<IAspNetPipelineListener>>().OfType<AspNetEventPublisher>().Single()
                    .BeginRequest(new HttpContextWrapper(NewContext()), default);

                Assert.Equal(1, begun);
            });
        }

        [Fact]
        public void IgnoredApplicationGetsNoRequestData()
        {
            WithPlugin((container, plugin) =>
            {
                var context = NewContext();
                container.Resolve<SensorsInitState>().ShouldIgnoreApplication = true;

                Container.AspnetWcfProcessMessageDelegate(context);

                Assert.False(container.Resolve<IThreadContextMap>().TryGetValue(context.Request, out _));
            });
        }
    }
}
