/*
 * Decides whether an HTTP request would be answered by static file serving by repeating the static
 * file middleware's checks against each known set of StaticFileOptions. The options are gathered
 * once, on first use, from the build context's middleware options and its service-registered
 * options. If none are found, a single default set is used, built from the extension-based content
 * type provider and the web root file provider. A request qualifies only if it is GET or HEAD, its
 * path lies under an option set's request path, its extension maps to a content type or unknown
 * types are allowed, and that set's file provider reports the file exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;
using NLog;

namespace JalveMex.Framework.StaticFile
{
    public class TelrarioStaticFileHandler : ITelrarioStaticFileHandler
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("TelrarioStaticFileHandler");

        private readonly IContentTypeProvider _defaultContentTypeProvider;
        /// <summary>
        /// Lazy, so the options and the web root provider are resolved on first use rather than in
        /// the constructor.
        /// </summary>
        private readonly Lazy<IReadOnlyCollection<StaticFileOptions>> _optionsCache;
        private readonly Lazy<IFileProvider> _defaultFileProvider;

        public IEnumerable<StaticFileOptions> Options => _optionsCache.Value;

        /// <summary>
        /// The defaults are those of the static file middleware: content types by file extension,
        /// files from the application's web root.
        /// </summary>
        public TelrarioStaticFileHandler(IApplicationBuildContext buildContext)
        {
            _defaultContentTypeProvider = new FileExtensionContentTypeProvider();
            _defaultFileProvider = new Lazy<IFileProvider>(() => buildContext.GetHostingEnvironment().WebRootFileProvider);
            // The factory reads _defaultFileProvider.Value, so building the options also forces
            // the web root provider lookup.
            _optionsCache = new Lazy<IReadOnlyCollection<StaticFileOptions>>(() => OptionsFactory(buildContext, _defaultContentTypeProvider, _defaultFileProvider.Value));
        }

        /// <summary>
        /// Determine whether a file at the given request path would be served using the current
        /// ASP.NET middleware input pipeline given the static middleware file options.
        /// </summary>
        public bool IsStaticFile(HttpRequest request)
        {

            if (!StaticFileHelper.IsGetOrHeadMethod(request.Method))
            {
                return false;
            }

            // Option sets are tried in turn, and the first set under which the file exists returns
            // true; a set that matches the path but lacks the file does not end the search.
            foreach (var options in _optionsCache.Value)
            {
                if (CanServePath(request.Path, options.RequestPath, out var subPath))
                {
                    var contentTypeProvider = options.ContentTypeProvider ?? _defaultContentTypeProvider;
                    if (CanServeFileType(contentTypeProvider, options.ServeUnknownFileTypes, subPath))
                    {
                        var fileProvider = options.FileProvider ?? _defaultFileProvider.Value;
                        var serveFile = FileExists(fileProvider, subPath);
                        if (serveFile)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private static bool CanServePath(string requestPath, PathString matchUrl, out PathString subPath)
        {
            // Passing false means no trailing slash is appended before matching, so
            // "/static/app.js" against "/static" yields the subpath "/app.js".
            return StaticFileHelper.TryMatchPath(requestPath, matchUrl, false, out subPath);
        }

        private static bool CanServeFileType(IContentTypeProvider contentTypeProvider, bool serveUnknownFileType, PathString subPath)
        {
            return contentTypeProvider.TryGetContentType(subPath.Value, out _) || serveUnknownFileType;
        }

        private static bool FileExists(IFileProvider fileProvider, PathString subPath)
        {
            var fileInfo = fileProvider.GetFileInfo(subPath.Value);
            return fileInfo.Exists;
        }

        private static IReadOnlyCollection<StaticFileOptions> OptionsFactory(
            IApplicationBuildContext buildContext,
            IContentTypeProvider defaultContentTypeProvider,
            IFileProvider defaultFileProvider)
        {
            // A set, so the same options object is kept only once when both sources yield it.
            var options = new HashSet<StaticFileOptions>();
            try
            {
                // Identify static file options from the application builder middlware context
                var middlewareContextStaticFileOptions = buildContext.GetMiddlewareStaticFileOptions();
                if (middlewareContextStaticFileOptions != null)
                {
                    options.Add(middlewareContextStaticFileOptions);
                }

                // Identify static file options from the complete service collection context
                var serviceContextStaticFileOptions = buildContext.GetStaticFileOptions();
                foreach (var service in serviceContextStaticFileOptions)
                {
                    options.Add(service.Value);
                }
            }
            catch (Exception e)
            {
                // After a failure, any options added before the exception are kept; the default
                // set below is added only when none were gathered.
                Logger.Warn(e, "Failed to gather application static file options, this may impact peformance.");
            }

            // If no options, fall back to the default content type provider and web root file provider
            if (!options.Any())
            {
                var defaultOptionsManager = new StaticFileOptions
                {
                    ContentTypeProvider = defaultContentTypeProvider,
                    FileProvider = defaultFileProvider,
                };

                options.Add(defaultOptionsManager);
            }

            return options;
        }
    }
}
