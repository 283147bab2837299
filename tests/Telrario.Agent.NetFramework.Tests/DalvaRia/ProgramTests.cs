using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Telrario.Agent.NetFramework.Tests.DalvaRia
{
    /// <summary>
    /// DalvaRia's commands, each run as its own process the way the hosting side runs it, and the
    /// file log they write, whose level follows the config.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The program exits with 500 when it has no result; POSIX keeps only the low 8 bits of an
        /// exit code, so under Mono on Linux that arrives as 244.
        /// </summary>
        private static readonly int NoResult = Environment.OSVersion.Platform == PlatformID.Unix ? 500 & 0xFF : 500;

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "dalvaria-" + Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void ProfilerStatusWritesCurrentStatusAndExits500()
        {
            Assert.Equal(NoResult, DalvaRiaRunner.Run(_dir, null, "ProfilerStatus", "Running"));
            var status = File.ReadAllText(Path.Combine(_dir, "CurrentStatus.txt"));
            Assert.EndsWith(",Running", status);
        }

        [Fact]
        public void ServerStartupWritesThePolicyAndServerConfigAsUtf16()
        {
            using (var standIn = new StandIn())
            {
                var outFile = Path.Combine(_dir, "out.txt");
                Assert.Equal(0, DalvaRiaRunner.Run(_dir, ServerSettings(standIn), "ServerStartup", outFile, "/srv/w3wp.exe", "CLR4"));

                var bytes = File.ReadAllBytes(outFile);
                Assert.Equal(new byte[] { 0xFF, 0xFE }, bytes.Take(2).ToArray());
                var text = Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
                // The instrumentation XML comes first, the server's settings right after it.
                Assert.StartsWith("<instrumentation>", text);
                Assert.Contains("</instrumentation><config>", text);
                Assert.EndsWith("</config>", text);
                Assert.Contains(standIn.Received, m => m.Contains("/Telrario/api/ng/servers/"));
            }
        }

        [Fact]
        public void FileAnalysisSendsAFindingPerRuleHitAndTheTechnologies()
        {
            using (var standIn = new StandIn())
            {
                var app = Directory.CreateDirectory(Path.Combine(_dir, "site")).FullName;
                File.WriteAllText(Path.Combine(app, "web.config"), "<configuration><system.web><compilation debug=\"true\" /></system.web></configuration>");
                // On Linux the fixed path d:\local\Config\applicationHost.config is a file name in the working directory.
                File.WriteAllText(Path.Combine(_dir, @"d:\local\Config\applicationHost.config"),
                    "<configuration><system.applicationHost><sites><site name=\"s\"><application path=\"/\"><virtualDirectory path=\"/\" physicalPath=\"" + app + "\" /></application></site></sites></system.applicationHost></configuration>");

                Assert.Equal(0, DalvaRiaRunner.Run(_dir, ServerSettings(standIn), "FileAnalysis", "/srv/w3wp.exe", "/", app, "site", "site", "", ""));

                Assert.Contains(standIn.Received, m => m.Contains("/Telrario/api/ng/applications/create"));
                Assert.Contains(standIn.Received, m => m.Contains("/Telrario/api/ng/traces") && m.Contains("compilation-debug"));
                Assert.Contains(standIn.Received, m => m.Contains("/Telrario/api/ng/activity/application"));
            }
        }

        private static Dictionary<string, string> ServerSettings(StandIn standIn)
        {
            return new Dictionary<string, string>
            {
                { "TELRARIO__API__URL", standIn.Url },
                { "TELRARIO__API__API_KEY", "key" },
                { "TELRARIO__API__USER_NAME", "user" },
                { "TELRARIO__API__SERVICE_KEY", "service" },
                { "TELRARIO__AGENT__DOTNET__SECRET__SHOULD_CONNECT", "true" }
            };
        }

        private sealed class LevelConfig : global::DalteNo.CommonConfig.Config
        {
            public string Level = "info";

            public override string GetStringValue(string name, global::DalteNo.TeamServerMessages.Features features = null,
                global::DalteNo.TeamServerMessages.AppCreate.AppCreationSettings appSettings = null) => Level;

            public void Change(string level)
            {
                Level = level;
                OnConfigChanged(new global::DalteNo.CommonConfig.ConfigValuesChangedEventArgs(new List<string> { "agent.logger.level" }));
            }
        }

        [Fact]
        public void TheFileLogFollowsALogLevelChangedInTheConfig()
        {
            var config = new LevelConfig();
            global::DalteNo.Utilities.Logging.Initialize("tests", global::DalteNo.Utilities.LoggingLevel.Info, _dir, config);

            config.Change("debug");

            Assert.Equal(global::DalteNo.Utilities.LoggingLevel.Debug, global::DalteNo.Utilities.Logging.LogLevel);
        }

        [Fact]
        public void UnknownCommandExits500()
        {
            Assert.Equal(NoResult, DalvaRiaRunner.Run(_dir, null, "Frobnicate"));
        }

        [Fact]
        public void MissingArgumentEndsTheProcessWithAnError()
        {
            // ServerStartup reads its positional arguments without checking their number.
            var exitCode = DalvaRiaRunner.Run(_dir, null, "ServerStartup", Path.Combine(_dir, "out.txt"));
            Assert.NotEqual(0, exitCode);
            Assert.Contains("IndexOutOfRangeException", DalvaRiaRunner.LastOutput);
        }
    }
}
