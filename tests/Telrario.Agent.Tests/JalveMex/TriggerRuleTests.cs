using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using Newtonsoft.Json;
using Xunit;

namespace JalveMex.Tests
{
    /// <summary>
    /// The trigger rules of the embedded .NET Core policy, through the rule action map built from the
    /// container the start builds (TelrarioStartupFilter's registries), called as the profiler
    /// stand-in calls a watched method.
    /// </summary>
    [Collection("environment")]
    public class TriggerRuleTests : IClassFixture<NetCoreCallbackFixture>
    {
        private readonly NetCoreCallbackFixture _agent;

        public TriggerRuleTests(NetCoreCallbackFixture agent)
        {
            _agent = agent;
            _agent.Findings.Findings.Clear();
        }

        private void Call(string signature, object returnObject, object thisObject, params object[] args) => _agent.Calls.Call(signature, returnObject, thisObject, args);

        /// <summary>A new request whose query value the middleware's source processor has tainted.</summary>
        private string TaintedQueryValue(string value)
        {
            _agent.StartRequest();
            return _agent.Tainted(value);
        }

        private static object LogMessageEntry(string message) =>
            Activator.CreateInstance(Type.GetType("Microsoft.Extensions.Logging.Console.LogMessageEntry, Microsoft.Extensions.Logging.Console"), message, false);

        [Theory]
        [InlineData("xxe")]
        [InlineData("untrusted-deserialization")]
        [InlineData("ssrf")]
        [InlineData("log-injection")]
        [InlineData("cmd-injection")]
        public void RequestInputReachingTheRulesMethod_GivesItsFinding(string ruleId)
        {
            var input = TaintedQueryValue(ruleId == "untrusted-deserialization" ? "{\"$type\":\"System.Object\"}" : ruleId == "ssrf" ? "http://internal.test/" : "<a>x</a>");
            switch (ruleId)
            {
                case "xxe":
                    var doc = new XmlDocument { XmlResolver = new XmlUrlResolver() };
                    doc.LoadXml(input);
                    Call("void System.Xml.XmlDocument.LoadXml(System.String)", null, doc, input);
                    // A document without a resolver reads no external entity: no finding.
                    Call("void System.Xml.XmlDocument.LoadXml(System.String)", null, new XmlDocument { XmlResolver = null }, input);
                    break;
                case "untrusted-deserialization":
                    var settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All };
                    Call("System.Object Newtonsoft.Json.JsonConvert.DeserializeObject(System.String,System.Type,Newtonsoft.Json.JsonSerializerSettings)",
                        JsonConvert.DeserializeObject(input, typeof(object), settings), null, input, typeof(object), settings);
                    break;
                case "ssrf":
#pragma warning disable SYSLIB0014
                    Call("System.Net.WebRequest System.Net.WebRequest.Create(System.String)", System.Net.WebRequest.Create(input), null, input);
#pragma warning restore SYSLIB0014
                    break;
                case "log-injection":
                    Call("void Microsoft.Extensions.Logging.Console.ConsoleLoggerProcessor.EnqueueMessage(Microsoft.Extensions.Logging.Console.LogMessageEntry)", null, null, LogMessageEntry(input));
                    break;
                case "cmd-injection":
                    var startInfo = new ProcessStartInfo("echo") { ArgumentList = { input } };
                    Call("System.Boolean System.Diagnostics.Process.StartCore(System.Diagnostics.ProcessStartInfo)", true, null, startInfo);
                    break;
            }

            Assert.Equal(new[] { ruleId }, _agent.Findings.Findings.Select(f => f.RuleId));
        }

        /// <summary>A weak algorithm is reported, a strong one is not; the weak-randomness rule reports a new Random.</summary>
        [Theory]
        [InlineData("crypto-bad-mac", "System.Security.Cryptography.HashAlgorithm System.Security.Cryptography.HashAlgorithm.Create(System.String)", "MD5", "SHA256")]
        [InlineData("crypto-bad-ciphers", "System.Security.Cryptography.SymmetricAlgorithm System.Security.Cryptography.SymmetricAlgorithm.Create(System.String)", "DES", "AES")]
        [InlineData("crypto-weak-randomness", "void System.Random..ctor()", null, null)]
        public void AWeakAlgorithmCreated_GivesItsFinding(string ruleId, string signature, string weak, string strong)
        {
            TaintedQueryValue("x");
#pragma warning disable SYSLIB0045
            object Create(string name) => ruleId == "crypto-bad-mac" ? HashAlgorithm.Create(name) : SymmetricAlgorithm.Create(name);
#pragma warning restore SYSLIB0045
            if (weak == null)
            {
                Call(signature, null, new Random());
            }
            else
            {
                Call(signature, Create(weak), null, weak);
                Call(signature, Create(strong), null, strong);
            }

            Assert.Equal(new[] { ruleId }, _agent.Findings.Findings.Select(f => f.RuleId));
        }
    }
}
