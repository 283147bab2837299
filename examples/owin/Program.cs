// Example OWIN app that loads the .NET Framework agent the way the native profiler does: a Web API
// app self-hosted on 127.0.0.1 whose Startup.Configuration ends with the call the profiler adds to
// it, LanlaTra.Owin.TelrarioStartupEntryPoints.OnAppBuilderBuild(app) (found by name, as the
// profiler finds it). The agent then puts its middleware first in the app's pipeline. The profiler
// also rewrites Web API's action invoker; here that call goes through InstrumentationContainer.Call
// (stubs/Profiler), which makes the delegate calls the rewritten method makes.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using Microsoft.Owin.Hosting;
using Owin;

namespace OwinExample
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var url = "http://127.0.0.1:" + (args.Length > 0 ? args[0] : "5090");
            // The profiler names the agent's install folder (where runtimes/<rid>/native/TelrarioProfiler.so
            // lies) before the agent loads; here that is the app's own folder.
            if (Environment.GetEnvironmentVariable("TELRARIO_INSTALL_DIRECTORY") == null)
            {
                Environment.SetEnvironmentVariable("TELRARIO_INSTALL_DIRECTORY", AppDomain.CurrentDomain.BaseDirectory);
            }

            using (WebApp.Start<Startup>(url))
            {
                Console.WriteLine("Listening on " + url);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }

    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            var config = new HttpConfiguration();
            config.Routes.MapHttpRoute("default", "api/{controller}");
            config.Services.Replace(typeof(IHttpActionInvoker), new WatchedActionInvoker());
            app.UseWebApi(config);

            // What the profiler adds at the end of the startup's Configuration method.
            Type.GetType("LanlaTra.Owin.TelrarioStartupEntryPoints, Telrario.Agent.NetFramework", true)
                .GetMethod("OnAppBuilderBuild")
                .Invoke(null, new object[] { app });
        }
    }

    /// <summary>Web API's action invoker as the profiler rewrites it.</summary>
    public class WatchedActionInvoker : ApiControllerActionInvoker
    {
        public override Task<HttpResponseMessage> InvokeActionAsync(HttpActionContext actionContext, CancellationToken cancellationToken) =>
            Telrario.Profiler.InstrumentationContainer.Call(
                "System.Threading.Tasks.Task`1<System.Net.Http.HttpResponseMessage> System.Web.Http.Controllers.ApiControllerActionInvoker.InvokeActionAsync(System.Web.Http.Controllers.HttpActionContext,System.Threading.CancellationToken)",
                this, new object[] { actionContext, cancellationToken }, () => base.InvokeActionAsync(actionContext, cancellationToken));
    }

    public class ItemsController : ApiController
    {
        /// <summary>GET /api/items?name=... echoes the request input back.</summary>
        public IEnumerable<string> Get(string name = "")
        {
            return new[] { "item", name };
        }
    }
}
