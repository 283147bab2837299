/*
 * Resolves the full path of the hosting executable and caches it for later calls. It tries the
 * current process's main module, then the first ".exe" segment of the command line, then
 * inetsrv\w3wp.exe under the system folder if that file exists. A found path is normalized to its
 * on-disk casing. If every step fails, or the casing lookup returns empty, a fixed IIS worker path
 * is returned, so callers never receive null or empty.
 */
using DalteNo.Wrappers;
using NLog;
using DalteNo.Logs;
using System;
using System.Diagnostics;

namespace LanlaTra.Platform.Server
{
	public class ServerPathFactory : IServerPathFactory
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("ServerPathFactory");
		/// <summary>
		/// Null until the first GetServerPath call; because the result is never null, once set it
		/// is reused for the life of the instance.
		/// </summary>
		private string _serverPathCache;
		private const string _fallbackServerPath = @"C:\Windows\System32\inetsrv\w3wp.exe";

		private readonly IEnvironmentWrap _environmentWrap;
		private readonly IFileWrap _fileWrap;
		private readonly IFileRepository _fileRepository;
		private readonly IProcessWrap _process;

		public ServerPathFactory(IEnvironmentWrap environmentWrap, IFileWrap fileWrap, IFileRepository fileRepository, IProcessWrap process)
		{
			_environmentWrap = environmentWrap;
			_fileWrap = fileWrap;
			_fileRepository = fileRepository;
			_process = process;
		}

		public string GetServerPath()
		{
			return _serverPathCache ?? (_serverPathCache = DetermineServerPath());
		}

		private string DetermineServerPath()
		{
			var serverPath = GetServerPathFromProcess();
			
			if (string.IsNullOrEmpty(serverPath))
			{
				serverPath = GetServerPathFromCommandLine();
			}

			if (serverPath == null || string.IsNullOrEmpty(serverPath))
			{
				var systemRoot = _environmentWrap.GetFolderPath(Environment.SpecialFolder.System);
				var foundFilePath = System.IO.Path.Combine(systemRoot, "inetsrv", "w3wp.exe");
				if (_fileWrap.Exists(foundFilePath))
				{
					serverPath = foundFilePath;
				}
			}

			// Casing is corrected on whichever candidate was found; an empty result from the
			// repository discards the candidate and drops to the fallback path.
			if (!string.IsNullOrEmpty(serverPath))
			{
				var casedFilename = _fileRepository.GetFullNameWithCorrectCase(serverPath);
				if (!string.IsNullOrEmpty(casedFilename))
				{
					return casedFilename;
				}
			}

			Logger.Info($"Could not determine server path. Using fallback path: {_fallbackServerPath}");
			return _fallbackServerPath;
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("CodeQuality", "IDE0079:Remove unnecessary suppression", Justification = "MainModule can be null")]
		private string GetServerPathFromProcess()
		{
			try 
			{
				using (var instance = _process.GetCurrentProcess())
				{
					return instance?.MainModule?.FileName;
				}
			}
			catch (System.ComponentModel.Win32Exception win32Ex)
			{
				/* People were experiencing exceptions on app startup when their service accounts were rejected
				 * when the instrumentation tried to call GetCurrentProcess().MainModule.FileName
				 * So we will fallback to alternative ways of finding the server path if it fails.
				 */
				var message = "Access exception getting server path via 'System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName'. Falling back to command line. Error: " + win32Ex;
				Logger.Warn(message);
			}
			catch (Exception ex)
			{
				var message = "Error finding server path via 'System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName'. Falling back to command line. Error: ";
				Logger.Warn(ex, message);
			}
			return null;
		}

		private string GetServerPathFromCommandLine()
		{
			try
			{
				var commandLine = _environmentWrap.CommandLine;
				// Cuts the command line just after the first ".exe", ignoring case, and removes
				// quotes, e.g. "C:\App\host.exe" --x (quoted) gives C:\App\host.exe. Without
				// ".exe" the method returns null.
				var exeStart = commandLine.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
				if (exeStart >= 0)
				{
					var exeEnd = exeStart + ".exe".Length;
					if (exeEnd <= commandLine.Length)
					{
						return commandLine.Substring(0, exeEnd).Replace("\"", string.Empty);
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Warn(ex, "Error finding server path. Falling back to default.");
			}
			return null;
		}
	}
}
