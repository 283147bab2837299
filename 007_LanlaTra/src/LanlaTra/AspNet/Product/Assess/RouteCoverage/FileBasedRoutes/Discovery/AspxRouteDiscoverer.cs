/*
 * Finds ASP.NET Web Forms pages by listing .aspx files on disk and turning each into a route item.
 * Find gathers files from the application path and any extra directories, reads each file's Page
 * directive to get a signature, and builds its URL relative to the application path. Failures
 * while listing files or parsing a page are logged and produce no route for it rather than an
 * exception.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.DirectiveParsers;
using LanlaTra.Product.Assess.RouteCoverage;
using NLog;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.Discovery
{
    public class AspxRouteDiscoverer : IAspxRouteDiscoverer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("AspxRouteDiscoverer");

        private readonly DalteNo.Wrappers.IFileRepository _fileRepository;
        private readonly IAspNetDirectiveReader _directiveReader;
        private readonly IAspxDirectiveParser _directiveParser;
        private readonly IRouteUrlBuilder _routeUrlBuilder;

        public AspxRouteDiscoverer(
            DalteNo.Wrappers.IFileRepository fileRepository,
            IAspNetDirectiveReader directiveReader,
            IAspxDirectiveParser directiveParser,
            IRouteUrlBuilder routeUrlBuilder)
        {
            _fileRepository = fileRepository;
            _directiveReader = directiveReader;
            _directiveParser = directiveParser;
            _routeUrlBuilder = routeUrlBuilder;
        }

        /// <summary>
        /// Runs lazily as an iterator: no files are listed until the caller enumerates, and each
        /// enumeration repeats the file search.
        /// </summary>
        public IEnumerable<DiscoveredRouteItem> Find(string path, IReadOnlyList<string> directories)
        {
            IList<string> files = FindFiles(path, directories);

            Logger.Trace(() => $"Coverage - Found {files.Count} *.aspx files.");
            foreach (var file in files)
            {
                var signature = ParseSignature(path, file);

                // Files whose directive cannot be read or mapped yield no route, so a page that
                // fails parsing is silently left out.
                if (signature == null || string.IsNullOrEmpty(signature))
                    continue;

                var url = _routeUrlBuilder.Create(path, file);

                // Every Web Forms page is reported under the GET verb.
                yield return new DiscoveredRouteItem(
                    signature,
                    "ASP.NET Web Forms",
                    "GET",
                    url);
            }
        }

        private IList<string> FindFiles(string appPath, IReadOnlyList<string> directories)
        {
            try
            {
                var files = _fileRepository.GetFilesInDirectory(appPath, "*.aspx").ToList();

                // A null directory list means only the application path is searched.
                if (directories != null)
                    files.AddRange(_fileRepository.GetFilesInDirectories(directories, "*.aspx"));

                return files;
            }
            catch (System.Exception e)
            {
                // Any failure, including in the extra directories, discards files already found
                // from the application path and yields an empty list.
                Logger.Warn(e, $"Coverage - Error getting ASPX files.");
            }

            return new List<string>();
        }

        private string ParseSignature(string appPath, string filePath)
        {
            try
            {
                IAspNetDirective directive = _directiveReader.ReadDirective(filePath, "Page");

                // Passing both paths lets the parser resolve the page class relative to the
                // application root; a null or empty result here skips the file in Find.
                return _directiveParser.FindClass(appPath, filePath, directive);
            }
            catch (System.Exception e)
            {
                Logger.Warn(e, () => $"Coverage - Error mapping ASPX route for path '{Log.Mask(filePath)}'.");
            }

            return null;
        }
    }
}
