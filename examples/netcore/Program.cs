// Example ASP.NET Core app that loads the .NET Core agent the way the native profiler does: the
// host builder calls JalveMex.TelrarioStartupEntryPoints.AddTelrarioHostingStartupWebHostBuilderConfiguration
// (found by name, as the profiler finds it) and adds the ConfigureServices delegate it returns. Each
// route reads request input and makes a call the agent watches; the profiler would rewrite those
// methods, so here each watched call goes through InstrumentationContainer.Call, which makes the
// delegate calls the rewritten method makes (stubs/Profiler).
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Telrario.Profiler;

namespace NetCoreExample
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5000;
            Build(port).Run();
        }

        /// <summary>The app on 127.0.0.1:port (0 picks a free port), with the agent when it can be loaded.</summary>
        public static WebApplication Build(int port)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.WebHost.UseUrls("http://127.0.0.1:" + port);

            // The profiler names the agent's install folder (where runtimes/<rid>/native/TelrarioProfiler.so
            // lies) before the agent loads; here that is the app's own folder.
            if (Environment.GetEnvironmentVariable("TELRARIO_CORECLR_INSTALL_DIRECTORY") == null)
            {
                Environment.SetEnvironmentVariable("TELRARIO_CORECLR_INSTALL_DIRECTORY", AppContext.BaseDirectory);
            }

            var entryPoint = Type.GetType("JalveMex.TelrarioStartupEntryPoints, Telrario.Agent.NetCore")
                                 ?.GetMethod("AddTelrarioHostingStartupWebHostBuilderConfiguration");
            if (entryPoint?.Invoke(null, new object[] { null }) is Action<WebHostBuilderContext, IServiceCollection> configureServices)
            {
                builder.WebHost.ConfigureServices(configureServices);
            }
            else
            {
                Console.Error.WriteLine("The agent's entry point JalveMex.TelrarioStartupEntryPoints was not found; running without the agent.");
            }

            var app = builder.Build();
            app.MapGet("/", () => "routes: /sql?name=, /run?arg=, /file?name=, /cookie?value=, /xml?doc=");
            app.MapGet("/sql", (HttpContext context) =>
            {
                var name = Query(context, "name");
                var sql = new StringBuilder("SELECT * FROM Users WHERE Name = '");
                Watched("System.Text.StringBuilder System.Text.StringBuilder.Append(System.String)", sql, name, () => sql.Append(name));
                sql.Append("'");
                var text = Watched("System.String System.Text.StringBuilder.ToString()", sql, null, () => sql.ToString());
                var command = Watched("void System.Data.SqlClient.SqlCommand..ctor(System.String)", null, text, () => new SqlCommand(text));
                // The command text's setter is the method the SQL injection protect hook watches.
                Watched("void System.Data.Common.DbCommand.set_CommandText(System.String)", command, text, () => command.CommandText = text);
                return command.CommandText;
            });
            app.MapGet("/run", (HttpContext context) =>
            {
                var arg = Query(context, "arg");
                using var process = new Process { StartInfo = new ProcessStartInfo("echo", arg) };
                InstrumentationContainer.Call("System.Boolean System.Diagnostics.Process.Start()", process, Array.Empty<object>(), () => process.Start());
                process.WaitForExit();
                return "ran echo";
            });
            app.MapGet("/file", (HttpContext context) =>
            {
                var path = Query(context, "name");
                try
                {
                    // File.ReadAllText is watched by both the Assess path-traversal rule and the protect hook.
                    var text = Watched("System.String System.IO.File.ReadAllText(System.String)", null, path, () => File.ReadAllText(path));
                    return "read " + text.Length + " characters";
                }
                catch (IOException e)
                {
                    return e.GetType().Name;
                }
            });
            app.MapGet("/cookie", (HttpContext context) =>
            {
                context.Response.Cookies.Append("session", Query(context, "value"));
                return "cookie set";
            });
            app.MapGet("/xml", (HttpContext context) =>
            {
                // A document with a resolver reads the DTD (and its external entities) of the request's XML.
                var xml = Query(context, "doc");
                var doc = new System.Xml.XmlDocument { XmlResolver = new System.Xml.XmlUrlResolver() };
                Watched<object>("void System.Xml.XmlDocument.LoadXml(System.String)", doc, xml, () => { doc.LoadXml(xml); return null; });
                return doc.DocumentElement?.InnerText;
            });
            return app;
        }

        /// <summary>Reads a query value through the watched source and propagator.</summary>
        private static string Query(HttpContext context, string key)
        {
            var values = Watched("Microsoft.Extensions.Primitives.StringValues Microsoft.AspNetCore.Http.QueryCollection.get_Item(System.String)",
                                 context.Request.Query, key, () => context.Request.Query[key]);
            return Watched("System.String Microsoft.Extensions.Primitives.StringValues.ToString()", values, null, () => values.ToString());
        }

        private static T Watched<T>(string signature, object thisObject, object arg, Func<T> body) =>
            InstrumentationContainer.Call(signature, thisObject, arg == null ? Array.Empty<object>() : new[] { arg }, body);
    }
}
