/*
 * Finds where the application-relative part starts inside a string form of a request URI. A
 * recognised handler extension decides the start outright; otherwise the scan skips any scheme and
 * host prefix and then looks for the application path. Any index outside the string is reported as
 * -1.
 */
using System;
using DalteNo.Logs;
using LanlaTra.Utilities;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators
{
    public class UriSourceTagRangeHelper
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("UriSourceTagRangeHelper");

        private readonly string _appPathWithTrailingSlash;

        public UriSourceTagRangeHelper(string appPath)
        {
            // A trailing slash is added when missing, so an empty path becomes "/" and "/app"
            // becomes "/app/".
            _appPathWithTrailingSlash = appPath;
            if (!_appPathWithTrailingSlash.EndsWith("/"))
            {
                _appPathWithTrailingSlash += "/";
            }
        }

        public int FindStart(Uri uri, string target)
        {
            var start = DetermineStart(uri, target);
            // A start equal to target.Length still passes, meaning an empty remainder; callers
            // must check for that.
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
            // This loop runs at most once. A handler extension puts the start right after it, so
            // "/a/page.aspx/x" gives 12.
            while (!string.IsNullOrWhiteSpace(extension) && IsRecognizedExtension(extension))
            {
                var extensionIndex = target.IndexOf(extension, StringComparison.InvariantCultureIgnoreCase);
                if (extensionIndex > -1)
                {
                    return extensionIndex + extension.Length;
                }
                return -1;
            }

            var start = DetermineStartForApplication(uri, target);
            if (start == -1)
            {
                return -1;
            }

            var appPathIndex = target.IndexOf(_appPathWithTrailingSlash, start, StringComparison.OrdinalIgnoreCase);
            if (appPathIndex == -1)
            {
                return -1;
            }
            start = appPathIndex;

            // _appPathWithTrailingSlash is guaranteed to have a character ending the start of the part we want
            return start + _appPathWithTrailingSlash.Length;
        }

        private int DetermineStartForApplication(Uri uri, string target)
        {
            if (target.StartsWith("/"))
            {
                return 0;
            }

            // A relative Uri has no host prefix to skip, so the search starts at the beginning.
            if (!uri.IsAbsoluteUri)
            {
                return 0;
            }

            var hostWithTrailingSlash = uri.Scheme + "://" + uri.Host + "/";
            if (target.StartsWith(hostWithTrailingSlash, StringComparison.Ordinal))
            {
                // Returns the index of the prefix's final slash rather than past it, so the
                // application path, which begins with a slash, can match there.
                return hostWithTrailingSlash.Length - 1;
            }

            var hostWithPortWithTrailingSlash = $"{uri.Scheme}://{uri.Host}:{uri.Port}/";
            if (target.StartsWith(hostWithPortWithTrailingSlash, StringComparison.Ordinal))
            {
                return hostWithPortWithTrailingSlash.Length - 1;
            }

            // A target whose scheme, host or port does not match either prefix cannot be placed.
            return -1;
        }

        private static bool IsRecognizedExtension(string extension)
        {
            // Matching ignores case, so ".ASPX" also counts.
            var normalizedExtension = extension.ToLowerInvariant();
            return normalizedExtension == ".aspx" || normalizedExtension == ".ashx" || normalizedExtension == ".asmx" || normalizedExtension == ".svc";
        }
    }
}
