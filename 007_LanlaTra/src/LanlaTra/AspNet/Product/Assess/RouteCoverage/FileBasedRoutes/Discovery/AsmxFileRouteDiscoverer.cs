/*
 * Finds ASMX web service routes by listing *.asmx files under the application path and optional
 * extra directories, then reading each file's WebService directive to get the service class. Find
 * pulls the file list from FindFiles, asks ParseSignature for each file's class, and pairs it with
 * a URL from the route URL builder. Exceptions in listing or parsing are logged as warnings and
 * turned into an empty list or a null class, so one broken file never stops the remaining routes
 * from being yielded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using DalteNo.Wrappers;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.DirectiveParsers;
using LanlaTra.Product.Assess.RouteCoverage;
using NLog;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.Discovery
{
    /// <inheritdoc cref="IAsmxFileRouteDiscoverer" />
    public class AsmxFileRouteDiscoverer : IAsmxFileRouteDiscoverer
    {
        private readonly IFileRepository _fileRepository;
        private readonly IAspNetDirectiveReader _directiveReader;
        private readonly IAsmxDirectiveParser _directiveParser;
        private readonly IRouteUrlBuilder _routeUrlBuilder;
        private static readonly ILogger Logger = NLogManager.CreateLogger("AsmxFileRouteDiscoverer");

        public AsmxFileRouteDiscoverer(
            IFileRepository fileRepository,
            IAspNetDirectiveReader directiveReader,
            IAsmxDirectiveParser directiveParser,
            IRouteUrlBuilder routeUrlBuilder)
        {
            _fileRepository = fileRepository;
            _directiveReader = directiveReader;
            _directiveParser = directiveParser;
            _routeUrlBuilder = routeUrlBuilder;
        }

        /// <inheritdoc />
        public IEnumerable<DiscoveredRouteItem> Find(string path, IReadOnlyList<string> directories)
        {
            // Nothing runs until the result is enumerated; re-enumerating repeats the directory
            // scan.
            var files = FindFiles(path, directories);
            Logger.Trace(() => $"Coverage - Found {files.Count} *.asmx files.");
            foreach (var filePath in files)
            {
                var signature = ParseSignature(filePath);
                // Files whose directive yields no class name are dropped silently here; any parse
                // error was already logged in ParseSignature.
                if (signature == null || string.IsNullOrEmpty(signature))
                {
                    continue;
                }
                var url = _routeUrlBuilder.Create(path, filePath);
                // All services get the same label and POST as their verb; the URL points at the
                // .asmx file itself.
                yield return new DiscoveredRouteItem(signature, "ASMX Web Service", "POST", url);
            }
        }

        private IList<string> FindFiles(string appPath, IReadOnlyList<string> directories)
        {
            try
            {
                var files = _fileRepository.GetFilesInDirectory(appPath, "*.asmx").ToList();
                if (directories != null)
                {
                    // Skipped when directories is null, leaving only the files found under the
                    // application path.
                    files.AddRange(_fileRepository.GetFilesInDirectories(directories, "*.asmx"));
                }
                return files;
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, "Coverage - Error getting ASMX files.");
            }
            // Only the exception path returns this empty list, so callers see zero services rather
            // than an error.
            return new List<string>();
        }

        private string ParseSignature(string filePath)
        {
            try
            {
                var directive = _directiveReader.ReadDirective(filePath, "WebService");
                return _directiveParser.FindClass(directive);
            }
            catch (Exception exception)
            {
                // The path is masked before it reaches the log.
                Logger.Warn(exception, () => $"Coverage - Error mapping ASMX route for file path '{Log.Mask(filePath)}'.");
            }
            return null;
        }
    }
}
