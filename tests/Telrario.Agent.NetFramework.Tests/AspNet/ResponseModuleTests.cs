using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using Autofac;
using DalteNo.Autofac;
using LanlaTra;
using LanlaTra.AspNet;
using LanlaTra.AspNet.WebModule;
using LanlaTraNetFramework.WebModule;
using LanlaTra.Assess.Tests;
using LanlaTra.Product.Assess.Reporting;
using Xunit;

namespace Telrario.Agent.NetFramework.Tests.AspNet
{
    /// <summary>
    /// TelrarioResponseModule4's path: the host its Configure builds (TelrarioHttpModule's
    /// registrations) hands the module its instance; the instance's response analysis handler
    /// follows a request and hands the response to the assess response analyzer.
    /// </summary>
    [Collection("owin-environment")]
    public class ResponseModuleTests
    {
        private sealed class Module : TelrarioResponseModule4
        {
            public void ConfigureContainer(ContainerBuilder builder) => Configure(builder);
        }

        private const string Shims = "TELRARIO__AGENT__DOTNET__FEATURE_FLAGS__ENABLE_THREAD_DATA_COMPATABILITY_SHIMS";

        [Fact]
        public void ModuleInstanceAnalysesTheResponseOfARequest()
        {
            var reporter = new ReportedFindings();
            WithHandler(reporter, (instance, handler, context) =>
            {
                var decision = handler.BeginRequest(context, "WebShop", instance.AssessContext);
                // The page sets its headers; outside the integrated pipeline the handler analyses
                // once the header callback (GenerateResponseHeaders) reports them complete.
                context.Response.AppendHeader("Set-Cookie", "ASP.NET_SessionId=abc; path=/");
                context.Response.AppendHeader("X-Frame-Options", "DENY");
                handler.CpmHeaders_Complete();
                handler.PreSendContent(context);

                Assert.True(decision.ShouldAnalyzeRequest);
                Assert.Contains(reporter.Findings, f => f.RuleId == "httponly");
                Assert.Contains(reporter.Findings, f => f.RuleId == "xcontenttype-header-missing");
            });
        }

        [Fact]
        public void HeaderArrivingAfterAnalysisIsIgnored()
        {
            WithHandler(new ReportedFindings(), (instance, handler, context) =>
            {
                handler.BeginRequest(context, "WebShop", instance.AssessContext);
                handler.CpmHeaders_Complete();
                handler.PreSendContent(context);

                // Analyze has run and cleared the response definition; a late header is dropped.
                Assert.Null(Record.Exception(() => handler.CpmHeaders_Add("X-Late", "1")));
            });
        }

        private static void WithHandler(ReportedFindings reporter, Action<TelrarioModuleInstance, ResponseAnalysisHandler, HttpContext> body)
        {
            Environment.SetEnvironmentVariable("TELRARIO__API__URL", "http://127.0.0.1:9");
            Environment.SetEnvironmentVariable("TELRARIO__ASSESS__ENABLE", "true");
            // The module reads the request through IRequestContext, which this shim keeps in step.
            Environment.SetEnvironmentVariable(Shims, "true");
            try
            {
                // The container TelrarioHostBuilder builds for the host, with the module's Configure.
                var builder = new ContainerBuilder().WithTelrarioConventions();
                builder.RegisterType<JalsaTixHost>().AsSelf().SingleInstance();
                builder.Register(x => x.Resolve<JalsaTixHost>()).As<IBaseTelrarioHost>();
                new Module().ConfigureContainer(builder);
                builder.RegisterInstance(reporter).As<IVulnerabilityReporter>();
                using (var container = builder.Build())
                {
                    var instance = container.Resolve<JalsaTixHost>().CreateInstance();
                    var context = new HttpContext(new SimpleWorkerRequest("/", Path.GetTempPath(), "index.aspx", "", new StringWriter()));
                    body(instance, instance.CreateResponseAnalysisHandler(), context);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("TELRARIO__API__URL", null);
                Environment.SetEnvironmentVariable("TELRARIO__ASSESS__ENABLE", null);
                Environment.SetEnvironmentVariable(Shims, null);
            }
        }
    }
}
