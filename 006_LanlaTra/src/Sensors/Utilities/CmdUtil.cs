using System;
using System.Diagnostics;
using System.IO;
using DalteNo.Logs;
using DalteNo.Utilities;

namespace LanlaTra.Sensors.Utilities
{
	public static class CmdUtil
	{
		private static string _exePath;
		private static string _serverPath;

		/// <summary>
		/// Returns the executable path from the command line.
		/// </summary>
		/// <returns>the executable path or an empty string.</returns>
		public static string GetExePathFromCommandLine()
		{
			if (_exePath == null)
			{
				// Spaces are path delimiters in the cmd line.
				// Ideally we would find the first instance of .exe, append it, and return that.  This is under tested and/or
				// dependent on things outside the controll of the .NET framework, however.
				// Therefore, we will return all space delimited values before and include the first .exe instance.

				string cmdLine = Environment.CommandLine;
				string exePath = string.Empty;

				// Case-sensitive search; everything up to and including the first ".exe" is kept,
				// then quotes are removed, e.g. "\"C:\\a b\\x.exe\" -v" gives C:\a b\x.exe.
				int index = cmdLine.IndexOf(".exe");
				if (index >= 0)
				{
					int exeEnd = index + ".exe".Length;
					if (exeEnd <= cmdLine.Length)
						exePath = cmdLine.Substring(0, exeEnd);

					// Remove any double quotes surrounding the exe path
					exePath = exePath.Replace("\"", string.Empty);
				}

				_exePath = exePath;
			}
			// To lower for comparison
			_exePath = _exePath?.ToLowerInvariant();
			return _exePath;
		}

		public static string ServerPath
		{
			get
			{
				// Not synchronized; concurrent first reads may each compute the path, with the
				// same result.
				if (_serverPath == null)
				{
					_serverPath = DetermineServerPath();
				}

				return _serverPath;
			}
		}

		// Describe server exe to Telrario UI
		private static string DetermineServerPath()
		{
			string serverPath = null;
			try
			{
				// MainModule can throw in restricted processes; the command line is tried next,
				// then a fixed default.
				serverPath = NormalizeServerPath(Process.GetCurrentProcess().MainModule.FileName);
			}
			catch (Exception e)
			{
				Logging.LogWarning(string.Format("Error finding server path via 'System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName'. Falling back to command line. Error:{0}", e));
			}
			// If we didnt get it the new way, attempt to get it via the cmd line
			if (string.IsNullOrEmpty(serverPath))
			{
				try
				{ 
					serverPath = NormalizeServerPath(GetExePathFromCommandLine());
				}
				catch (Exception e)
				{
					Logging.LogWarning("Error finding server path via CmdUtil. Falling back to default. Error:{0}", e);
				}

			}
			// Maintain defaults
			if (string.IsNullOrEmpty(serverPath)) serverPath = NormalizeServerPath("c:\\windows\\system32\\inetsrv\\w3wp.exe");
			return serverPath;
		}

		private static string NormalizeServerPath(string serverPath)
		{
			// When the file exists its on-disk casing is used; otherwise the path is returned
			// unchanged.
			var fileInfo = new FileInfo(serverPath);
			if (fileInfo.Exists)
			{
				serverPath = PathUtil.GetFullNameWithCorrectCase(fileInfo);
			}
			return serverPath;
		}
	}
}
