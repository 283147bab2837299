using System.Collections.Generic;
using System.Linq;
using Autofac;
using JalveMex.Framework;
using JalveMex.Product.Assess.ResponseAnalysis;
using DalteNo.Autofac;
using DalteNo.Configurations;
using DalteNo.Registries;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Registries;
using LanlaTra.Model;
using LanlaTra.Product.Assess.ResponseAnalysis;
using LanlaTra.Product.Assess.ResponseAnalysis.Rules.BodyRules;
using LanlaTra.Product.Assess.ResponseAnalysis.Rules.CookieRules;
using LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace LanlaTra.Product.Assess.Tests
{
    /// <summary>
    /// The response analysis rules through the analyzers the agent builds from them.
    /// </summary>
    [Collection("environment")]
    public class ResponseAnalysisTests
    {
        private sealed class AspNetSessionCookie : ISessionCookieDetector
        {
            public bool IsSessionCookie(string name) => name == "ASP.NET_SessionId";
        }

        private static ResponseDefinition Response(string body, params (string Name, string Value)[] headers)
        {
            return new ResponseDefinition
            {
                RequestUrl = "http://localhost/account/login",
                ResponseBody = body,
                ResponseHeaders = headers.Select(h => new TelrarioHttpHeader(h.Name, h.Value)).ToList()
            };
        }

        [Fact]
        public void SessionCookieWithoutSecureAndHttpOnlyIsFlagged()
        {
            var config = AssessTestConfig.Create();
            var analyzer = new CookieAnalyzer(
                new ISetCookieRule[] { new HttpOnlyCookieRule(config), new SecureSessionCookieRule(config), new SecureCookieRule(config) },
                new CookieParser(new AspNetSessionCookie()));

            var findings = analyzer.Analyze(Response("", ("Set-Cookie", "ASP.NET_SessionId=abc123; path=/"))).ToList();

            Assert.Equal(new[] { "httponly", "secure-flag-missing" }, findings.Select(f => f.RuleId).OrderBy(r => r));
        }

        /// <summary>
        /// The analyzer the start's registries build: the rules found by the assembly scan, each
        /// wrapped once by its exclusions decorator.
        /// </summary>
        [Fact]
        public void TheStartsContainerFlagsTheSessionCookieAndMissingHeadersOncePerRule()
        {
            var builder = new ContainerBuilder().WithTelrarioConventions();
            builder.AddRegistry<CommonRegistry>().AddRegistry<ConfigurationRegistry>().AddRegistry<SensorsRegistry>();
            // The host's registry gives its platform's request state, session cookie names and server headers.
            builder.RegisterType<AsyncLocalThreadDataContainer>().As<IThreadDataContainer>().SingleInstance();
            builder.RegisterType<AspNetSessionCookie>().As<ISessionCookieDetector>();
            builder.RegisterType<DoNothingServerHeadersProvider>().As<IServerHeadersProvider>();
            using var container = builder.Build();

            var findings = container.Resolve<IResponseAnalyzer>().Analyze(Response("", ("Set-Cookie", "ASP.NET_SessionId=abc123; path=/")));

            // The bare response also lacks the headers the header rules look for.
            Assert.Equal(new[] { "clickjacking-control-missing", "csp-header-missing", "httponly", "secure-flag-missing", "xcontenttype-header-missing" },
                findings.Select(f => f.RuleId).OrderBy(r => r));
        }

        [Fact]
        public void CoreSessionCookieNamesMatchOnlyInFull()
        {
            var buildContext = new ApplicationBuildContext(new GlobalApplicationBuildContext(), null, null);
            buildContext.InitializeFromApplicationBuilder(WebApplication.CreateBuilder().Build());
            var detector = new CoreSessionCookieDetector(buildContext);

            Assert.True(detector.IsSessionCookie(".AspNetCore.Session"));
            Assert.True(detector.IsSessionCookie("FedAuth"));
            Assert.False(detector.IsSessionCookie("FedAuth1"));
        }

        [Fact]
        public void AResponseWrittenThroughBeginWriteIsCapturedUpToTheCap()
        {
            var stream = new JalveMex.Product.Assess.ResponseBufferStream(_ => { }, null, new System.IO.MemoryStream());
            var body = new byte[100_000];

            stream.EndWrite(stream.BeginWrite(body, 0, body.Length, null, null));

            Assert.Equal(78_000, stream.GetCapturedBody().Length);
        }

        [Fact]
        public void MissingAndWeakHeadersAreFlagged()
        {
            var config = AssessTestConfig.Create();
            var analyzer = new HeadersAnalyzer(new IHeaderRule[] { new XContentTypeHeaderMissingRule(config), new XXssProtectionHeaderRule(config) });

            var findings = analyzer.Analyze(Response("", ("Content-Type", "text/html"), ("X-XSS-Protection", "0"))).ToList();

            Assert.Equal(new[] { "xcontenttype-header-missing", "xxssprotection-header-disabled" }, findings.Select(f => f.RuleId).OrderBy(r => r));
        }

        [Fact]
        public void FormWithoutAutocompleteOffIsFlagged()
        {
            var analyzer = new BodyAnalyzer(new IBodyRule[] { new AutoCompleteMissingRule(AssessTestConfig.Create()) });
            var body = "<html><form action=\"/login\"><input type=\"password\" name=\"p\"/></form>"
                       + "<form autocomplete=\"off\"><input type=\"password\" name=\"q\"/></form></html>";

            var findings = analyzer.Analyze(Response(body, ("Content-Type", "text/html"))).ToList();

            var finding = Assert.Single(findings);
            Assert.Equal("autocomplete-missing", finding.RuleId);
            Assert.Contains("action=\"/login\"", finding.Properties["html"]);
        }

        [Fact]
        public void FlagsAfterAnExpiresDateAreRead()
        {
            var config = AssessTestConfig.Create();
            var analyzer = new CookieAnalyzer(
                new ISetCookieRule[] { new HttpOnlyCookieRule(config), new SecureSessionCookieRule(config), new SecureCookieRule(config) },
                new CookieParser(new AspNetSessionCookie()));

            var findings = analyzer.Analyze(Response("", ("Set-Cookie", "ASP.NET_SessionId=abc123; Expires=Wed, 09 Jun 2021 10:18:14 GMT; path=/; Secure; HttpOnly"))).ToList();

            Assert.Empty(findings);
        }

        [Fact]
        public void CspDirectivesAreFoundByTheirWholeName()
        {
            var factory = new LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules.Csp.CspInstructionFactory(
                new LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules.Csp.CspSettingValueFinder());

            var instruction = factory.Create("script-src-elem 'self'; script-src 'unsafe-inline'; base-uri");

            Assert.Equal("'unsafe-inline'", instruction.ScriptSrcValue);
            Assert.False(instruction.ScriptSrcSecure);
            Assert.Equal("", instruction.BaseUriValue);
        }
    }
}
