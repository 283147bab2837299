using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace DalteNo.Wrappers {
	public class ProcessWrap : IProcess, IProcessWrap {

		/// <summary>
		/// Snapshot of id and name only, taken at the moment of the call.
		/// </summary>
		public ProcessInfo[] GetProcesses() {
			return Process.GetProcesses().Select(p => new ProcessInfo(p)).ToArray();
		}

		public IEnumerable<int> GetRunningProcessIds() {
			return Process.GetProcesses().Select(p => {
				using (p) {
					return p.Id;
				}
			}).ToArray();
		}

		/// <summary>
		/// Each result holds the process handle until it is disposed.
		/// </summary>
		public IProcessInfo GetCurrentProcess() {
			return new ProcessInfo(Process.GetCurrentProcess());
		}

		public IProcessInfo GetProcessById(int pid) {
			return new ProcessInfo(Process.GetProcessById(pid));
		}
	}

	public class ProcessInfo : IProcessInfo {
		private readonly Process _process;

		public int Id { get; set; }
		public string ProcessName { get; set; }

		public ProcessInfo() { }

		public ProcessInfo(Process process) {
			Id = process.Id;
			ProcessName = process.ProcessName;
			_process = process;
		}

		public IProcessModuleWrap MainModule => _process?.MainModule != null ? new ProcessModuleWrap(_process.MainModule) : null;

		public void Dispose() {
			_process?.Dispose();
		}
	}
}
