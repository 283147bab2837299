/*
 * Finds the HTTP route prefix of an Azure Functions app by locating host.json, deserializing it
 * into HostData and reading extensions.http.routePrefix, falling back to "api" when that value is
 * missing or empty. GetPrefix runs the two private steps in order. Path resolution comes first and
 * throws when the file or HOME cannot be found; reading the file follows.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using DalteNo.Logs;
using DalteNo.Utilities;
using DalteNo.Wrappers;

namespace JalveMex.RouteCoverage.AzureFunctions
{
    public class RoutePrefixProvider : IRoutePrefixProvider
    {
        private static readonly NLog.ILogger Logger = 
            NLogManager.CreateLogger("RoutePrefixProvider");
        
        private readonly IFileWrap _fileWrap;
        private readonly IRuntimeUtil _runtime;
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly IAzureFunctionsEnvironment _azureFunctionsEnvironment;

        /// <summary>
        /// These file and path parts are fixed; _sitePath is site and wwwroot joined with the
        /// platform's separator.
        /// </summary>
        private readonly string _hostFileName = "host.json";
        private readonly string _sitePath = Path.Combine("site", "wwwroot");
        private readonly string _defaultRoutePrefix = "api";

        public RoutePrefixProvider(
            IFileWrap fileWrap, 
            IRuntimeUtil runtime,
            IEnvironmentWrap environmentWrap, 
            IAzureFunctionsEnvironment azureFunctionsEnvironment)
        {
            _fileWrap = fileWrap;
            _runtime = runtime;
            _environmentWrap = environmentWrap;
            _azureFunctionsEnvironment = azureFunctionsEnvironment;
        }

        public string GetPrefix()
        {
            var hostFilePath = GetHostFilePath();
            var prefix = GetPrefixFromHostFile(hostFilePath);

            if (string.IsNullOrEmpty(prefix))
            {
                prefix = _defaultRoutePrefix;
                Logger.Debug($"Using default route prefix '{prefix}'.");
            }

            return prefix;
        }

        private string GetHostFilePath()
        {
            // On Windows when running locally, the file is looked up in the current directory;
            // otherwise it is found under HOME, so HOME=/home gives /home/site/wwwroot/host.json.
            var path = _runtime.OsWindows && _azureFunctionsEnvironment.IsLocal
                ? Path.Combine(_fileWrap.GetCurrentDirectory(), _hostFileName)
                : FromHome();

            // A missing file raises an exception rather than falling back, so GetPrefix's default
            // only covers a file that exists but has no prefix.
            if (!_fileWrap.Exists(path))
            {
                throw new Exception($"Did not find host file at path '{path}'.");
            }

            Logger.Trace($"Found host file at path '{path}'.");
            
            return path;

            string FromHome()
            {
                var home = _environmentWrap.GetEnvironmentVariable("HOME");
                if (string.IsNullOrEmpty(home))
                {
                    throw new Exception("Environment variable 'HOME' was not set or is empty.");
                }

                return Path.Combine(home, _sitePath, _hostFileName);
            }
        }

        private string GetPrefixFromHostFile(string hostFilePath)
        {
            var hostDataJson = _fileWrap.ReadAllText(hostFilePath);
            var hostData = JsonConvert.DeserializeObject<HostData>(hostDataJson);
            var prefix = string.Empty;

            // JSON text of null deserializes to null, and absent sections leave their properties
            // null; both cases end at the default in GetPrefix.
            if (hostData != null)
            {
                prefix = hostData.Extensions?.Http?.RoutePrefix;
            }
            
            if (!string.IsNullOrEmpty(prefix))
            {
                Logger.Trace($"Found route prefix property in hosts file with value '{prefix}'.");
            }

            return prefix;
        }
    }
}
