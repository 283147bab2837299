/*
 * Discovers ASP.NET generic handler routes by scanning for *.ashx files, reading each file's
 * WebHandler directive and turning the class it names into a route item. Find drives the work
 * lazily: FindFiles gathers paths from the application root and any extra directories,
 * ParseSignature extracts the class, and the URL builder derives the URL from the app path and
 * file path. Both helpers log and swallow exceptions, so a failed listing yields no routes and a
 * bad file is skipped without ending the enumeration.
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
    /// <inheritdoc cref="IAshxRouteDiscoverer" />
    public class AshxRouteDiscoverer : IAshxRouteDiscoverer
    {
        private readonly IFileRepository _fileRepository;
        private readonly IAspNetDirectiveReader _directiveReader;
        private readonly IAshxDirectiveParser _directiveParser;
        private readonly IRouteUrlBuilder _routeUrlBuilder;
        private static readonly ILogger Logger = NLogManager.CreateLogger("AshxRouteDiscoverer");

        public AshxRouteDiscoverer(
            IFileRepository fileRepository,
            IAspNetDirectiveReader directiveReader,
            IAshxDirectiveParser directiveParser,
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
            // Find is an iterator, so no file listing happens until the caller enumerates; the
            // list is built once so the logged count matches the files walked.
            var files = FindFiles(path, directories);
            Logger.Trace(() => $"Coverage - Found {files.Count} *.ashx files.");
            foreach (var filePath in files)
            {
                var signature = ParseSignature(filePath);
                // A null or empty class means the directive named none or parsing threw; such
                // files produce no route.
                if (signature == null || string.IsNullOrEmpty(signature))
                {
                    continue;
                }
                var url = _routeUrlBuilder.Create(path, filePath);
                // Every handler is reported with the Web Forms label and GET, whatever verbs it
                // actually accepts.
                yield return new DiscoveredRouteItem(signature, "ASP.NET Web Forms", "GET", url);
            }
        }

        private IList<string> FindFiles(string appPath, IReadOnlyList<string> directories)
        {
            try
            {
                var files = _fileRepository.GetFilesInDirectory(appPath, "*.ashx").ToList();
                if (directories != null)
                {
                    // Extra-directory results follow the root results and are not de-duplicated
                    // here.
                    files.AddRange(_fileRepository.GetFilesInDirectories(directories, "*.ashx"));
                }
                return files;
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, "Coverage - Error getting ASHX files.");
            }
            // Reached only after an exception, so a failure in the extra directories also discards
            // root files already found.
            return new List<string>();
        }

        private string ParseSignature(string filePath)
        {
            try
            {
                var directive = _directiveReader.ReadDirective(filePath, "WebHandler");
                return _directiveParser.FindClass(directive);
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, () => $"Coverage - Error mapping ASHX route. file: {Log.Mask(filePath)}.");
            }
            return null;
        }
    }
}
