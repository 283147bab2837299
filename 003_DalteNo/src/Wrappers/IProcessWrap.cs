using System;
using System.Collections.Generic;

namespace DalteNo.Wrappers
{
	/// <summary>
	/// Disposable because it wraps a process handle; dispose each instance you get.
	/// </summary>
	public interface IProcessInfo : IDisposable
    {
		int Id { get; }

		string ProcessName { get; }

		IProcessModuleWrap MainModule { get; }
	}

	public interface IProcessModuleWrap
	{
		string FileName { get; }

		string ModuleName { get; }

		IFileVersionInfoWrap FileVersionInfo { get; }
	}

	/// <summary>
	/// GetRunningProcessIds returns ids only, so no process handles are opened.
	/// </summary>
	public interface IProcessWrap
	{
		IEnumerable<int> GetRunningProcessIds();

		IProcessInfo GetCurrentProcess();

		IProcessInfo GetProcessById(int pid);
	}
}
