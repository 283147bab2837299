using System;
using JalveMex.Utilities;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;

namespace JalveMex.Framework.StaticFile
{
    internal static class StaticFileHelper
    {
        /// <summary>
        /// Attempts to resolve the file provider to use from the supplied host environment.
        /// </summary>
        /// <exception cref="InvalidOperationException">Thrown when the file provider cannot be resolved from the given environment.</exception>
        internal static IFileProvider ResolveFileProvider(IHostEnvironmentWrapper hostingEnv)
        {
            // Throws rather than returning null so callers never hold a missing provider.
            if (hostingEnv.WebRootFileProvider == null)
            {
                throw new InvalidOperationException("Missing FileProvider.");
            }
            return hostingEnv.WebRootFileProvider;
        }

        /// <summary>
        /// Convenience method to determine whether the HTTP method of the request is one that could be conceived as supporting static files.
        /// </summary>
        /// <param name="method">The request method, ie. request.Method.</param>
        /// <returns>True if the method could conceivably support static files.</returns>
        internal static bool IsGetOrHeadMethod(string method)
        {
            // Only GET and HEAD are treated as possible static-file requests; every other method
            // is rejected before any path or file lookup.
            return HttpMethods.IsGet(method) || HttpMethods.IsHead(method);
        }

        private static bool PathEndsInSlash(PathString path)
        {
            // A PathString with a null value stands for the root and is treated as not ending in a
            // slash.
            if (path.Value == null)
            {
                // Root
                return false;
            }
            return path.Value.EndsWith("/", StringComparison.Ordinal);
        }

        /// <summary>
        /// Match request path and append slash to the end in directory case
        /// </summary>
        internal static bool TryMatchPath(string requestPath, PathString matchUrl,
            bool forDirectory, out PathString subpath)
        {
            try
            {
                PathString path = requestPath;
                // In the directory case "/docs" becomes "/docs/", so a match leaves a subpath of
                // "/" rather than an empty one.
                if (forDirectory && !PathEndsInSlash(path))
                {
                    path = path + new PathString("/");
                }

                // Segment matching means "/css" matches "/css/site.css" but not "/cssx".
                if (path.StartsWithSegments(matchUrl, out subpath))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // On any exception the subpath is reset to empty and the method reports no match.
                subpath = new PathString();
            }

            return false;
        }
    }
}
