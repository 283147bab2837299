using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Telrario.Agent.NetFramework.Tests.DalvaRia;
using Xunit;

namespace Telrario.Agent.NetFramework.Tests.AspNet
{
    /// <summary>
    /// The example site (examples/aspnet: its web.config registering the agent's modules, its page)
    /// served by Mono's xsp (stubs/Xsp) with the agent beside it in bin/, its settings pointing at the
    /// TeamServer stand-in: a request goes through the site's module pipeline, and the agent reports.
    /// </summary>
    public class XspSiteTests
    {
        [Fact]
        public void RequestThroughTheSiteStartsTheAgentWhichReportsToTheStandIn()
        {
            string root = StandIn.RepositoryRoot();
            string site = Path.Combine(Path.GetTempPath(), "xsp-site-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            foreach (var name in new[] { "Default.aspx", "web.config" })
            {
                File.Copy(Path.Combine(root, "examples", "aspnet", name), Path.Combine(site, name));
            }
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => f.EndsWith(".dll") || f.EndsWith(".so")))
            {
                File.Copy(file, Path.Combine(site, "bin", Path.GetFileName(file)));
            }
            // The profiler's part (stubs/Profiler, built with the solution): its container class and
            // runtimes/<rid>/native/TelrarioProfiler.so, found under the install directory.
            string profiler = Path.Combine(root, "stubs", "Profiler", "bin", "Debug", "net48");
            foreach (var file in Directory.GetFiles(profiler, "Telrario.Profiler.StandIn.dll*").Concat(Directory.GetFiles(Path.Combine(profiler, "runtimes"), "*", SearchOption.AllDirectories)))
            {
                string copy = Path.Combine(site, "bin", file.Substring(profiler.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy, true);
            }

            using (var standIn = new StandIn())
            {
                File.WriteAllText(Path.Combine(site, "telrario_security.yaml"),
                    File.ReadAllText(Path.Combine(root, "examples", "aspnet", "telrario_security.yaml")).Replace("http://127.0.0.1:5080", standIn.Url));
                int port = StandIn.FreePort();
                var start = new ProcessStartInfo("mono", $"\"{Directory.GetFiles(Path.Combine(root, "stubs", "Xsp", "bin"), "Xsp.exe", SearchOption.AllDirectories).First()}\" --address 127.0.0.1 --port {port} --applications /:{site}")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                };
                start.EnvironmentVariables["TELRARIO_CONFIG_PATH"] = Path.Combine(site, "telrario_security.yaml");
                start.EnvironmentVariables["TELRARIO_INSTALL_DIRECTORY"] = Path.Combine(site, "bin");
                var xsp = Process.Start(start);
                try
                {
                    string page = Get($"http://127.0.0.1:{port}/Default.aspx?name=x");
                    Assert.Contains("Hello, x", page);

                    // The module's Init started the agent, which announced the server, created the
                    // application on the stand-in and reports the request's response findings.
                    Assert.True(standIn.WaitFor(m => m.Contains("\"ruleId\":\"xcontenttype-header-missing\"")), "the response's finding");
                    Assert.Contains(standIn.Received, m => m.Contains("\"path\":\"/Telrario/api/ng/servers/\""));
                    Assert.Contains(standIn.Received, m => m.Contains("/Telrario/api/ng/applications/create") && m.Contains("\"Application-Name\":\"AspNetExample\""));
                }
                finally
                {
                    xsp.Kill();
                    xsp.WaitForExit();
                    Directory.Delete(site, true);
                }
            }
        }

        private static string Get(string url)
        {
            // xsp listens once its Main has set up the server; the first page compiles the site.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (var client = new WebClient())
                    {
                        return client.DownloadString(url);
                    }
                }
                catch (WebException) when (i < 50)
                {
                    Thread.Sleep(200);
                }
            }
        }
    }
}
