/*
 * Finds the hosting process's executable path and caches it per instance. Sources are tried in
 * order: the current process's main module, the start of the command line, then
 * System\inetsrv\w3wp.exe if that file exists. The first non-empty result is corrected to its
 * on-disk letter case. If nothing is found or case correction yields nothing, a fixed w3wp.exe
 * path is returned, so the result is never null or empty.
 */
using DalteNo.Wrappers;

namespace LanlaTra.Startup.Platform.Server
{
	public class ServerPathFactory : IServerPathFactory
	{
		private const string FallbackServerPath = @"C:\Windows\System32\inetsrv\w3wp.exe";

		private readonly IEnvironmentWrap _environmentWrap;
		private readonly IFileWrap _fileWrap;
		private readonly IFileRepository _fileRepository;
		private readonly IProcessWrap _process;

		private string _serverPathCache;

		public ServerPathFactory(IEnvironmentWrap environmentWrap, IFileWrap fileWrap, IFileRepository fileRepository, IProcessWrap process)
		{
			_environmentWrap = environmentWrap;
			_fileWrap = fileWrap;
			_fileRepository = fileRepository;
			_process = process;
		}

		public string GetServerPath()
		{
			if (_serverPathCache == null)
			{
				_serverPathCache = DetermineServerPath();
			}
			return _serverPathCache;
		}

		private string DetermineServerPath()
		{
			var path = GetServerPathFromProcess();

			if (string.IsNullOrEmpty(path))
			{
				path = GetServerPathFromCommandLine();
			}

			if (path == null || string.IsNullOrEmpty(path))
			{
				var defaultPath = System.IO.Path.Combine(_environmentWrap.GetFolderPath(System.Environment.SpecialFolder.System), "inetsrv", "w3wp.exe");
				if (_fileWrap.Exists(defaultPath))
				{
					path = defaultPath;
				}
			}

			// If case correction returns null or empty, the found path is dropped in favor of the
			// fallback constant.
			if (!string.IsNullOrEmpty(path))
			{
				var fixedCaseDir = _fileRepository.GetFullNameWithCorrectCase(path);
				if (!string.IsNullOrEmpty(fixedCaseDir))
				{
					return fixedCaseDir;
				}
			}

			Logger.Info($"Could not determine server path. Using fallback path: {FallbackServerPath}");
			return FallbackServerPath;
		}

		private string GetServerPathFromProcess()
		{
			try
			{
				using (var proc = _process.GetCurrentProcess())
				{
					return proc.MainModule.FileName;
				}
			}
			catch (System.ComponentModel.Win32Exception e)
			{
				Logger.Warn("Access exception getting server path via 'System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName'. Falling back to command line. Error: " + e);
			}
			catch (System.Exception e)
			{
				Logger.Warn(e, "Error finding server path via 'System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName'. Falling back to command line.");
			}

			return null;
		}

		private string GetServerPathFromCommandLine()
		{
			try
			{
				var cmdPath = _environmentWrap.CommandLine;

				// Takes everything up to and including the first .exe and strips quotes. For
				// "C:\app\host.exe" --urls x, the result is C:\app\host.exe. A command line
				// without .exe yields null.
				var exeIndex = cmdPath.IndexOf(".exe", System.StringComparison.OrdinalIgnoreCase);

				if (exeIndex >= 0)
				{
					var length = exeIndex + ".exe".Length;
					if (length <= cmdPath.Length)
					{
						return cmdPath.Substring(0, length).Replace("\"", string.Empty);
					}
				}
			}
			catch (System.Exception e)
			{
				Logger.Warn(e, "Error finding server path. Falling back to default.");
			}

			return null;
		}

		private static readonly NLog.ILogger Logger = Common.Logs.NLogManager.CreateLogger(nameof(ServerPathFactory));
	}
}
