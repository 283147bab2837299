/*
 * Computes the index in a Uri string where custom tagging begins, so that tags can be applied from
 * there to the end. It first looks for a recognized ASP.NET handler extension and starts right
 * after it. Otherwise it finds where the path begins after scheme and host, and starts right after
 * the application path with its trailing slash. Any result below zero or beyond the string length
 * is reported as -1.
 */
using System;
using DalteNo.Logs;
using LanlaTra.Utilities;
using NLog;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
    public class UriSourceTagRangeHelper
    {
        private readonly string _appPathWithTrailingSlash;
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(UriSourceTagRangeHelper));

        public UriSourceTagRangeHelper(string appPath)
        {
            // Normalized so "/app" and "/app/" both become "/app/", which keeps a match from
            // ending inside a longer segment such as "/application".
            _appPathWithTrailingSlash = appPath;
            if (!_appPathWithTrailingSlash.EndsWith("/"))
            {
                _appPathWithTrailingSlash += "/";
            }
        }

        /// <summary>
        /// Given a Uri, determine where in the string representation of the Uri the custom tagging starts:
        /// right after the first occurrence of a recognized file extension, or otherwise right after the
        /// first occurrence of the application path following the scheme and host.
        /// Returns -1 when no valid start is found.
        /// </summary>
        public int FindStart(Uri uri, string target)
        {
            var start = DetermineStart(uri, target);
            // A start equal to target.Length is accepted and means an empty tail; the caller
            // rejects that case.
            if (start < 0 || start > target.Length)
            {
                Logger.Trace($"FindStart returned an invalid start index: [{start}] for Uri: '{uri}' and target: '{target}'");
                return -1;
            }

            return start;
        }

        private int DetermineStart(Uri uri, string target)
        {
            var extension = PathUtil.GetFileExtension(target);
            if (!string.IsNullOrWhiteSpace(extension))
            {
                if (IsRecognizedExtension(extension))
                {
                    // Finds the first case-insensitive occurrence; if the extension is ".aspx" and
                    // the target is "/a/Page.aspx", it is found at 7 and the start is 12, the
                    // string length.
                    var start = target.IndexOf(extension, StringComparison.InvariantCultureIgnoreCase);
                    if (start <= -1)
                    {
                        return -1;
                    }

                    return start + extension.Length;
                }
            }

            var startForApplication = DetermineStartForApplication(uri, target);
            if (startForApplication == -1)
            {
                return -1;
            }
            
            var appPathIndex = startForApplication;
            while (true)
            {
                // Searching from the path start skips the scheme and host; the first match wins
                // and tagging starts after its trailing slash.
                var appIndex = target.IndexOf(_appPathWithTrailingSlash, appPathIndex, StringComparison.OrdinalIgnoreCase);
                if (appIndex == -1)
                {
                    return -1;
                }
                
                appPathIndex = appIndex;
                return appPathIndex + _appPathWithTrailingSlash.Length;
            }
        }

        private int DetermineStartForApplication(Uri uri, string target)
        {
            if (target.StartsWith("/"))
            {
                return 0;
            }

            if (!uri.IsAbsoluteUri)
            {
                return 0;
            }

            // Handle case of http://localhost/
            var hostWithTrailingSlash = uri.Scheme + "://" + uri.Host + "/";
            if (target.StartsWith(hostWithTrailingSlash, StringComparison.Ordinal))
            {
                return hostWithTrailingSlash.Length - 1;
            }
            
            var hostPortWithTrailingSlash = $"{uri.Scheme}://{uri.Host}:{uri.Port}/";
            if (target.StartsWith(hostPortWithTrailingSlash, StringComparison.Ordinal))
            {
                return hostPortWithTrailingSlash.Length - 1;
            }

            // An absolute target whose prefix matches neither form, for example one differing only
            // in case, yields -1.
            return -1;
        }

        private static bool IsRecognizedExtension(string extension)
        {
            switch (extension.ToLowerInvariant())
            {
                case ".aspx":
                case ".ashx":
                case ".asmx":
                case ".svc":
                    return true;
                default:
                    return false;
            }
        }
    }
}
