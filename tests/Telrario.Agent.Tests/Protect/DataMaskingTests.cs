using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.ServerStartup;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Instrumentation.Tests;
using LanlaTra.Model.Http;
using LanlaTra.Product.Protect.Loggers;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Product.Shared.DataMasking;
using LanlaTra.Sensors;
using LanlaTra.Startup.Platform;
using Xunit;

namespace LanlaTra.Product.Protect.Tests
{
    public class DataMaskingTests
    {
        [Fact]
        public void Encoded_post_body_masks_the_value_of_a_sensitive_parameter()
        {
            var parameters = new ConcurrentDictionary<string, List<string>>();
            parameters["password"] = new List<string> { "hunter2" };
            var context = new RequestContext("POST", 80, "http", "1.1", "/login", "", parameters,
                new ConcurrentDictionary<string, List<string>>(), null, null, null, null);
            var manager = new DataMaskingManager(null);
            manager.Initialize(new DataMaskingSettings
            {
                Rules = new List<DataMaskingRule> { new DataMaskingRule { Name = "Password", Keywords = new List<string> { "password" } } }
            });

            var body = context.GetEncodedPostBody(manager);

            Assert.DoesNotContain("hunter2", body);
        }

        [Fact]
        public void Whole_body_masking_also_masks_a_body_that_is_the_reported_input()
        {
            var manager = new DataMaskingManager(null);
            manager.Initialize(new DataMaskingSettings { ShouldMaskHttpBody = true });
            var input = new UserInputDTM { Type = UserInputType.BODY, Value = "card=4111" };

            Assert.True(manager.TryGetMaskedRequestBody("card=4111", "text/plain", input, out var masked));
            Assert.DoesNotContain("4111", masked);
        }

        [Fact]
        public void Attack_log_masks_the_attack_vector_when_vector_masking_is_on()
        {
            var manager = new DataMaskingManager(null);
            manager.Initialize(new DataMaskingSettings { ShouldMaskAttackVector = true, Rules = new List<DataMaskingRule>() });
            var file = new FileLog();
            var logs = new ProtectLogsManager(file, null, manager, new RuntimeUtil(new TestProcessWrap(), new EnvironmentWrap()), new SensorsEnvironment(null, null, null));
            var input = new UserInputDTM { Type = UserInputType.PARAMETER_VALUE, Name = "comment", Value = "hello world" };

            logs.LogAttemptedAttack("xss", input, new ProtectInfo(RequestData.CreateForTesting("GET", "http://127.0.0.1/"), null, new ProtectContext()));

            Assert.DoesNotContain("hello world", Assert.Single(file.Lines));
        }

        private sealed class FileLog : ISecurityFileLogger
        {
            public List<string> Lines { get; } = new List<string>();
            public void Log(TeamServerLogLevel logLevel, string logMessage) => Lines.Add(logMessage);
            public bool IsTraceEnabled() => false;
            public bool IsDebugEnabled() => false;
            public bool IsWarnEnabled() => true;
            public void Update() { }
        }
    }
}
