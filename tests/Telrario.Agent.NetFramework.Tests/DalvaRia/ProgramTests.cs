using System;
using System.IO;
using Xunit;

namespace Telrario.Agent.NetFramework.Tests.DalvaRia
{
    /// <summary>
    /// DalvaRia's command-line paths that need no server: each run as its own process.
    /// </summary>
    public class ProgramTests : IDisposable
    {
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
            Assert.Equal(500, DalvaRiaRunner.Run(_dir, null, "ProfilerStatus", "Running"));
            var status = File.ReadAllText(Path.Combine(_dir, "CurrentStatus.txt"));
            Assert.EndsWith(",Running", status);
        }

        [Fact]
        public void UnknownCommandExits500()
        {
            Assert.Equal(500, DalvaRiaRunner.Run(_dir, null, "Frobnicate"));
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
