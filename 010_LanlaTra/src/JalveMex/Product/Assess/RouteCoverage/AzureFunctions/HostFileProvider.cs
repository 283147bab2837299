/*
 * Finds the Azure Functions host.json file and remembers its path. GetHostFilePath first requires
 * an Azure Functions environment and returns the cached path once one is set. Otherwise it picks a
 * start directory by platform and process mode: the current directory for local in-process runs on
 * Windows, or HOME under site/wwwroot for other in-process runs. When the file is not at that
 * default path, FindHostFile searches depth-first from the start directory. A found path is
 * cached, and not finding one throws.
 */
using System;
using System.IO;

using DalteNo.Logs;
using DalteNo.Utilities;
using DalteNo.Wrappers;

using NLog;

namespace JalveMex.Product.Assess.RouteCoverage.AzureFunctions
{
    /// <summary>
    /// Provides an Azure Functions host file.
    /// </summary>
    public class HostFileProvider : IHostFileProvider
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(HostFileProvider));

        private readonly IRuntimeUtil _runtime;
        private readonly IAzureFunctionsEnvironment _azureFunctionsEnvironment;
        private readonly IFileWrap _fileWrap;
        private readonly IEnvironmentWrap _environmentWrap;

        /// <summary>
        /// This is set only after a successful lookup. A failed call leaves it null, so the next
        /// call searches again.
        /// </summary>
        private string _hostFilePathCache;

        private readonly string _hostFileName = "host.json";
        private readonly string _sitePath = Path.Combine("site", "wwwroot");

        /// <summary>
        /// Constructor
        /// </summary>
        public HostFileProvider(IRuntimeUtil runtime, IAzureFunctionsEnvironment azureFunctionsEnvironment, IFileWrap fileWrap, IEnvironmentWrap environmentWrap)
        {
            _runtime = runtime;
            _fileWrap = fileWrap;
            _environmentWrap = environmentWrap;
            _azureFunctionsEnvironment = azureFunctionsEnvironment;
        }

        /// <inheritdoc />
        public string GetHostFilePath()
        {
            string hostFilePath;
            string combinedHostPath = null;

            // This check comes before the cache, so a call outside Azure Functions throws even
            // when a path was cached earlier.
            if (!_azureFunctionsEnvironment.IsAzureFunctions)
            {
                throw new InvalidOperationException($"Unable to get Azure Functions host file because the application is not running in an Azure Functions environment.");
            }
            else if (_hostFilePathCache is not null)
            {
                // We cache the path because we were seeing crummy behavior with Windows dotnet functions WRT
                // to its runtime directory getting locked for quite a while right after startup. So
                // we don't want to constantly run file operations on the directory to find the host.json file.
                return _hostFilePathCache;
            }
            else if (_runtime.OsWindows && _azureFunctionsEnvironment.IsLocalInProcess)
            {
                // The current directory also becomes the search root if host.json is not directly
                // inside it.
                combinedHostPath = _fileWrap.GetCurrentDirectory();
                hostFilePath = Path.Combine(combinedHostPath, _hostFileName);
            }
            else if (_azureFunctionsEnvironment.IsLocalInProcess || _azureFunctionsEnvironment.IsAzureInProcess)
            {
                // HOME is also the search root, so a fallback search scans the whole HOME tree,
                // not just site/wwwroot.
                combinedHostPath = _environmentWrap.GetEnvironmentVariable("HOME");

                if (string.IsNullOrEmpty(combinedHostPath))
                {
                    throw new Exception("Azure Functions ("
                        + $"v{_azureFunctionsEnvironment.AzureFunctionsVersion}"
                        + ") environment variable 'HOME' was not set or is empty.");
                }

                // For example, with HOME set to "/home" on Linux, this gives
                // "/home/site/wwwroot/host.json".
                hostFilePath = Path.Combine(combinedHostPath, _sitePath, _hostFileName);
            }
            else
            {
                // Any other combination of host and process is rejected. The message includes both
                // values to help diagnose it.
                throw new InvalidOperationException($"Unable to get Azure Functions (" 
                    + $"v{_azureFunctionsEnvironment.AzureFunctionsVersion}"
                    + $") host file because the application is not running in a supported Azure Functions environment"
                    + $" [Host: {_azureFunctionsEnvironment.Host}, Process: {_azureFunctionsEnvironment.Process}].");
            }

            if (!_fileWrap.Exists(hostFilePath))
            {
                Logger.Debug($"Did not find Azure Functions ("
                    + $"v{_azureFunctionsEnvironment.AzureFunctionsVersion}"
                    + $") host file at default path '{hostFilePath}'. Initiating search from path '{combinedHostPath}'.");

                hostFilePath = FindHostFile(combinedHostPath);
            }

            // FindHostFile returns null when no file in the tree matches, and that case ends here
            // with an exception.
            if (string.IsNullOrEmpty(hostFilePath))
            {
                throw new System.Exception("Search did not find Azure Functions ("
                    + $"v{_azureFunctionsEnvironment.AzureFunctionsVersion}"
                    + $") host file.");
            }
            else
            {
                _hostFilePathCache = hostFilePath;
                Logger.Debug($"Found Azure Functions ("
                    + $"v{_azureFunctionsEnvironment.AzureFunctionsVersion}"
                    + $") host file at path '{_hostFilePathCache}'.");
            }

            return _hostFilePathCache;
        }

        private string FindHostFile(string directory)
        {
            // Files in the current directory are checked before any subdirectory. The name
            // comparison ignores case only on Windows.
            var files = _fileWrap.GetFiles(directory, "*", SearchOption.TopDirectoryOnly);

            for (var i = 0; i < files.Length; i++)
            {
                var fileName = Path.GetFileName(files[i]);

                if (string.Equals(_hostFileName, fileName, _runtime.OsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                {
                    return files[i];
                }
            }

            string result = null;

            var directories = _fileWrap.GetDirectories(directory, "*", SearchOption.TopDirectoryOnly);

            // The loop stops at the first subdirectory whose subtree yields a path, so the
            // earliest match in listing order wins.
            for (var j = 0; j < directories.Length && result is null; j++)
            {
                result = FindHostFile(directories[j]);
            }

            return result;
        }
    }
}
