/*
 * Finds the path of the running executable and caches it in static fields without locking.
 * ServerPath tries the process's main module first, then the command line cut after its first
 * ".exe", then a fixed IIS worker path. It logs each failure and the final choice.
 */
using DalteNo.Utilities;
using DalteNo;
using DalteNo.Utilities;
using System;
using System.Diagnostics;
using System.IO;

namespace LanlaTra.Sensors.Utilities
{
	public static class CmdUtil
	{
		private static string _exePath;
		private static string _serverPath;

		/// <summary>
		/// For example, the command line "C:\Apps\Host.exe" -x gives c:\apps\host.exe: it is cut
		/// after .exe, quotes are removed and the result is lowercased. With no ".exe", the empty
		/// string is cached, so the search is not repeated.
		/// </summary>
		public static string GetExePathFromCommandLine()
		{
			if (_exePath == null)
			{
				string commandLine = Environment.CommandLine;
				string extractedPath = string.Empty;
				int exeIndex = commandLine.IndexOf(".exe");
				if (exeIndex >= 0)
				{
					int exePos = exeIndex + ".exe".Length;
					if (exePos <= commandLine.Length)
					{
						extractedPath = commandLine.Substring(0, exePos);
						extractedPath = extractedPath.Replace("\"", string.Empty);
					}
				}
				_exePath = extractedPath;
			}
			_exePath = _exePath?.ToLowerInvariant();
			return _exePath;
		}

		#region SERVER_PATH

		public static string ServerPath
		{
			get
			{
				if (_serverPath == null)
				{
					Logging.LogAlways(LoggingLevel.UNKNOWN, "Command Line: {0}", Environment.CommandLine);
					_serverPath = DetermineServerPath();
					Logging.LogAlways(LoggingLevel.UNKNOWN, "Executable: {0}", _serverPath);
				}
				return _serverPath;
			}
		}

		/// <summary>
		/// An empty or failed stage moves on to the next. An empty command-line result makes
		/// FileInfo throw, which is logged before the default path is used.
		/// </summary>
		private static string DetermineServerPath()
		{
			string serverPath = null;
			try
			{
				serverPath = NormalizeServerPath(Process.GetCurrentProcess().MainModule.FileName);
			}
			catch (Exception e)
			{
				Logging.LogWarning($"Error finding server path via 'System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName'. Falling back to command line. Error:{e}");
			}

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

			if (string.IsNullOrEmpty(serverPath))
			{
				serverPath = NormalizeServerPath(@"c:\windows\system32\inetsrv\w3wp.exe");
			}
			return serverPath;
		}

		/// <summary>
		/// A path to a file that doesn't exist is returned unchanged; an existing one is replaced
		/// with what PathUtil.GetFullNameWithCorrectCase returns.
		/// </summary>
		private static string NormalizeServerPath(string serverPath)
		{
            FileInfo fileInfo = new FileInfo(serverPath);
            if (fileInfo.Exists)
            {
                serverPath = PathUtil.GetFullNameWithCorrectCase(fileInfo);
            }
            return serverPath;
		}

		#endregion SERVER_PATH
	}
}
