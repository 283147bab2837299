using System.Diagnostics;
using System.Linq;

namespace DalteNo.Wrappers {
	public class ProcessWrap : IProcess {

		/// <summary>
		/// Snapshot of id and name only, taken at the moment of the call.
		/// </summary>
		public ProcessInfo[] GetProcesses() {
			return Process.GetProcesses().Select(p => new ProcessInfo(p)).ToArray();
		}
	}

	public class ProcessInfo {
		public int Id { get; set; }
		public string ProcessName { get; set; }

		public ProcessInfo() { }

		public ProcessInfo(Process process) {
			Id = process.Id;
			ProcessName = process.ProcessName;
		}
	}
}
