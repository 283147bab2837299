using System;
using System.IO;

namespace LanlaTra.Telemetry.Getters
{
	/// <summary>
	/// Classifies the host once at construction from the server executable's file name.
	/// </summary>
	public class ProcessHostGetter
	{
		private readonly ProcessHostResult _processHostResult;
		private readonly IIsOwinHostedGetter _isOwinHostedGetter;

		public ProcessHostGetter(IServerPathGetter serverPathGetter, IIsOwinHostedGetter isOwinHostedGetter)
		{
			_processHostResult = DetermineProcessHost(serverPathGetter.ServerPath);
			_isOwinHostedGetter = isOwinHostedGetter;
		}

		/// <returns>
		/// True when the current process is executing within w3wp.exe, otherwise false
		/// </returns>
		public bool IsW3wp() => ProcessHostResult.W3wp == _processHostResult;

		/// <returns>
		/// True when the current process is not executing within w3wp.exe or iisexpress.exe, otherwise false
		/// </returns>
		public bool IsOutOfProcess() => ProcessHostResult.OutOfProcess == _processHostResult;

		/// <returns>
		/// True when the current process is executing within iisexpress.exe, otherwise false
		/// </returns>
		public bool IsIisExpress() => ProcessHostResult.IisExpress == _processHostResult;

		public bool IsOwinHosted() => _isOwinHostedGetter.IsOwinHosted;

		/// <summary>
		/// Matches only the file name, ignoring case and directory, so any path ending in w3wp.exe
		/// counts as W3wp.
		/// </summary>
		private static ProcessHostResult DetermineProcessHost(string serverPath)
		{
			var serverProcessName = Path.GetFileName(serverPath);
			if (string.Equals("w3wp.exe", serverProcessName, StringComparison.OrdinalIgnoreCase))
			{
				return ProcessHostResult.W3wp;
			}
			if (string.Equals("iisexpress.exe", serverProcessName, StringComparison.OrdinalIgnoreCase))
			{
				return ProcessHostResult.IisExpress;
			}
			// Anything not recognised as IIS or IIS Express, including a null or empty path, is
			// treated as out of process.
			return ProcessHostResult.OutOfProcess;
		}
	}
}
