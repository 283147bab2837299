using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Xml;
using Autofac;
using DalteNo.Autofac;
using LanlaTra;
using LanlaTra.Assess.Tests;
using LanlaTra.Product.Assess.Reporting;
using LanlaTra.Startup.Platform;
using LanlaTra.Startup.Platform.Server;
using Telrario.TeamServer;
using Telrario.Agent.NetFramework.Tests.AspNet;
using Xunit;

namespace Telrario.Agent.NetFramework.Tests.AspNetDataflow
{
    /// <summary>
    /// The trigger rules of the embedded .NET Framework policy, through the rule action map built
    /// from TelrarioHttpModule's container, called as the profiler stand-in calls a watched method.
    /// </summary>
    public class TriggerRuleTests
    {
        private readonly ReportedFindings _reporter = new ReportedFindings();
        private readonly ContainerRuleCalls _calls;

        public TriggerRuleTests()
        {
            var threadData = new AsyncLocalThreadDataContainer();
            var builder = new ContainerBuilder().WithTelrarioConventions();
            new HttpModuleRegistrations().ConfigureContainer(builder);
            builder.RegisterInstance(threadData).As<IThreadDataContainer>();
            builder.RegisterInstance(_reporter).As<IVulnerabilityReporter>();
            // The application the host names at start (the Uri propagators read its virtual path).
            builder.RegisterInstance(new SensorsEnvironment(new UnifiedServerInfo("test", "/", "test"), null, new SensorsApplicationInfo("app", "/", "/srv/app", null, null, null, null, null, null, null, null, null))).As<ISensorsEnvironment>();
            _calls = new ContainerRuleCalls(builder.Build(), threadData);
        }

        private void Call(string signature, object returnObject, object thisObject, params object[] args) => _calls.Call(signature, returnObject, thisObject, args);

        /// <summary>A new request whose Request["q"] value, read through the policy's source rule, is returned tainted.</summary>
        private string Tainted(string value)
        {
            _calls.StartRequest();
            var tainted = new string(value.ToCharArray());
            Call("System.String System.Web.HttpRequest.get_Item(System.String)", tainted, null, "q");
            return tainted;
        }

        /// <summary>Each rule's method called twice, the safe use first: only the unsafe use is reported.</summary>
        [Theory]
        [InlineData("xxe")]
        [InlineData("untrusted-deserialization")]
        [InlineData("ssrf")]
        [InlineData("log-injection")]
        [InlineData("crypto-bad-mac")]
        [InlineData("crypto-bad-ciphers")]
        public void TheRulesMethodUsedUnsafely_GivesItsFinding(string ruleId)
        {
            switch (ruleId)
            {
                case "xxe":
                    var xml = Tainted("<a>x</a>");
                    Call("void System.Xml.XmlDocument.LoadXml(System.String)", null, new XmlDocument { XmlResolver = null }, xml);
                    Call("void System.Xml.XmlDocument.LoadXml(System.String)", null, new XmlDocument { XmlResolver = new XmlUrlResolver() }, xml);
                    break;
                case "untrusted-deserialization":
                    // System.Web.Extensions, by name: the tests reference only what the agent's callers need.
                    var serializer = Type.GetType("System.Web.Script.Serialization.JavaScriptSerializer, System.Web.Extensions, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
                    var json = Tainted("{}");
                    const string deserialize = "System.Object System.Web.Script.Serialization.JavaScriptSerializer.DeserializeObject(System.String)";
                    Call(deserialize, null, Activator.CreateInstance(serializer), json);
                    Call(deserialize, null, Activator.CreateInstance(serializer, Activator.CreateInstance(serializer.Assembly.GetType("System.Web.Script.Serialization.SimpleTypeResolver"))), json);
                    break;
                case "ssrf":
                    var url = Tainted("http://internal.test/");
                    Call("System.Net.WebRequest System.Net.WebRequest.Create(System.String)", WebRequest.Create("http://localhost/"), null, "http://localhost/");
                    Call("System.Net.WebRequest System.Net.WebRequest.Create(System.String)", WebRequest.Create(url), null, url);
                    break;
                case "log-injection":
                    Call("void System.Diagnostics.Trace.WriteLine(System.String)", null, null, "constant");
                    Call("void System.Diagnostics.Trace.WriteLine(System.String)", null, null, Tainted("x\r\nforged"));
                    break;
                case "crypto-bad-mac":
                    Tainted("x");
                    const string hash = "System.Security.Cryptography.HashAlgorithm System.Security.Cryptography.HashAlgorithm.Create(System.String)";
                    Call(hash, HashAlgorithm.Create("SHA256"), null, "SHA256");
                    Call(hash, HashAlgorithm.Create("MD5"), null, "MD5");
                    break;
                case "crypto-bad-ciphers":
                    Tainted("x");
                    const string cipher = "System.Security.Cryptography.SymmetricAlgorithm System.Security.Cryptography.SymmetricAlgorithm.Create(System.String)";
                    Call(cipher, SymmetricAlgorithm.Create("AES"), null, "AES");
                    Call(cipher, SymmetricAlgorithm.Create("DES"), null, "DES");
                    break;
            }

            Assert.Equal(new[] { ruleId }, _reporter.Findings.Select(f => f.RuleId));
        }
    }
}
