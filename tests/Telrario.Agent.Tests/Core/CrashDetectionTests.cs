using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Wrappers;
using LanlaTra.CrashDetection;
using Xunit;

namespace Telrario.Agent.Tests.Core
{
    public class CrashDetectionTests
    {
        [Fact]
        public async Task First_run_on_a_fresh_data_folder_writes_and_removes_its_pid_file()
        {
            string data = Path.Combine(Path.GetTempPath(), "pids-" + Guid.NewGuid().ToString("N"));
            var server = new CrashDetectionProcessingServer(new PidFileManager(new DataDirectoryOnly(data), new ProcessWrap(), new FileWrap()));
            using var cancel = new CancellationTokenSource();
            var run = server.Process(cancel.Token, null);
            string pidFile = Path.Combine(data, "pids", Environment.ProcessId + ".pid");
            for (int i = 0; i < 50 && !File.Exists(pidFile); i++)
            {
                await Task.Delay(100);
            }
            Assert.True(File.Exists(pidFile));
            cancel.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
            Assert.False(File.Exists(pidFile));
            Directory.Delete(data, true);
        }
    }
}
