using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DalteNo.Wrappers;

namespace LanlaTra.Instrumentation.Tests
{
    /// <summary>
    /// The running processes as RuntimeUtil asks for them (the agent's own process wrapper is not built yet).
    /// </summary>
    internal sealed class TestProcessWrap : IProcessWrap
    {
        public IEnumerable<int> GetRunningProcessIds() => Process.GetProcesses().Select(p => p.Id);

        public IProcessInfo GetCurrentProcess() => new Info(Process.GetCurrentProcess());

        public IProcessInfo GetProcessById(int pid) => new Info(Process.GetProcessById(pid));

        private sealed class Info : IProcessInfo, IProcessModuleWrap
        {
            private readonly Process _process;

            public Info(Process process)
            {
                _process = process;
            }

            public int Id => _process.Id;
            public string ProcessName => _process.ProcessName;
            public IProcessModuleWrap MainModule => this;
            public string FileName => _process.MainModule?.FileName;
            public string ModuleName => _process.MainModule?.ModuleName;
            public IFileVersionInfoWrap FileVersionInfo => new FileVersionInfoWrap(_process.MainModule?.FileVersionInfo);
            public void Dispose() => _process.Dispose();
        }
    }
}
