using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DalteNo.Processing;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using LanlaTra.Instrumentation.Tests;
using Telrario.LocalClient.Jobs;
using Xunit;

namespace Telrario.Agent.Tests.DalvaRia
{
    /// <summary>
    /// The local client's log cleanup over a real log folder: only agent logs older than the maximum
    /// age whose writing process has ended are deleted.
    /// </summary>
    public class LocalClientLogCleanupJobTests : IDisposable
    {
        private readonly string _logs = Directory.CreateTempSubdirectory("local-client-logs").FullName;

        public void Dispose()
        {
            Directory.Delete(_logs, true);
        }

        [Fact]
        public void DeletesOnlyOldLogsOfEndedProcesses()
        {
            var processes = new TestProcessWrap();
            var running = new HashSet<int>(processes.GetRunningProcessIds());
            int ended = Enumerable.Range(100000, 100000).First(pid => !running.Contains(pid));
            int alive = Environment.ProcessId;
            string oldEnded = Log($"Module_app_{ended}_2026_01_02_101010101_00000.log", 2);
            string oldAlive = Log($"Profiler_app_{alive}_2026_01_02_101010101_00000.log", 2);
            string youngEnded = Log($"Module_app_{ended}_2026_01_03_101010101_00000.log", 0);
            string otherName = Log($"other_{ended}.log", 2);
            var configuration = new TestConfiguration(new Dictionary<string, object> { { "agent.dotnet.log_cleanup_maximum_age_ms", (int)TimeSpan.FromDays(1).TotalMilliseconds } });
            var job = new LogCleanupJob(configuration, new LogsOnly(_logs), new FileWrap(), new DateTimeWrap(), processes, new RuntimeUtil(processes, new EnvironmentWrap()));

            job.Process(CancellationToken.None, new BackgroundJobContext()).GetAwaiter().GetResult();

            Assert.False(File.Exists(oldEnded));
            Assert.True(File.Exists(oldAlive));
            Assert.True(File.Exists(youngEnded));
            Assert.True(File.Exists(otherName));
        }

        private string Log(string name, int daysOld)
        {
            string path = Path.Combine(_logs, name);
            File.WriteAllText(path, "log");
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysOld));
            return path;
        }

        private sealed class LogsOnly : ITelrarioDirectoryProvider
        {
            public LogsOnly(string directory) => LogDirectory = directory;

            public string LogDirectory { get; }
            public string DataDirectory => LogDirectory;
            public string CurrentUserDataDirectory => LogDirectory;
            public string InstallDirectorySensors => LogDirectory;
            public string InstallDirectoryService => LogDirectory;
            public string AutoUpdateInstallerDirectory => LogDirectory;
            public string TelrarioDirectory => LogDirectory;
            public string CurrentUserTelrarioDirectory => LogDirectory;
        }
    }
}
