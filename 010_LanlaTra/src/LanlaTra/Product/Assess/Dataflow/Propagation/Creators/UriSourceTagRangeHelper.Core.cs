/*
 * Works out where the application-relative part of a URL string starts, so tags from a request URI
 * can be placed on just that part. A recognized handler extension in the string takes priority;
 * otherwise the string is checked against the URI's scheme and host, and the start falls just
 * after the application path. Every failure yields -1.
 */
using System;
using NLog;
using DalteNo.Logs;
using LanlaTra.Utilities;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
    public class UriSourceTagRangeHelper
    {
        private readonly String _appPathWithTrailingSlash;

        public UriSourceTagRangeHelper(String appPath)
        {
            // The application path must not be null, because EndsWith is called on it.
            _appPathWithTrailingSlash = appPath;
            if (!_appPathWithTrailingSlash.EndsWith("/"))
            {
                _appPathWithTrailingSlash += "/";
            }
        }

        public Int32 FindStart(Uri uri, String target)
        {
            var start = DetermineStart(uri, target);
            // Start may equal target.Length here, which marks an empty tail.
            if (start < 0 || start > target.Length)
            {
                Logger.Trace($"FindStart returned an invalid start index: [{start}] for Uri: '{uri}' and target: '{target}'");
                return -1;
            }

            return start;
        }

        private Int32 DetermineStart(Uri uri, String target)
        {
            String extension = PathUtil.GetFileExtension(target);

			// With a recognized extension the start is just past its first case-insensitive
			// occurrence, and the application path is not used.
			if (!String.IsNullOrWhiteSpace(extension) && IsRecognizedExtension(extension))
            {
                int index = target.IndexOf(extension, StringComparison.InvariantCultureIgnoreCase);
                if (index <= -1)
                {
                    return -1;
                }
                return index + extension.Length;
			}

			int applicationStart = DetermineStartForApplication(uri, target);
			if (applicationStart == -1)
			{
				return -1;
			}

			var index2 = target.IndexOf(_appPathWithTrailingSlash, applicationStart, StringComparison.OrdinalIgnoreCase);
			if (index2 == -1)
			{
				return -1;
			}

			return index2 + _appPathWithTrailingSlash.Length;
        }

        private Int32 DetermineStartForApplication(Uri uri, String target)
        {
            if (target.StartsWith("/"))
            {
                return 0;
            }

            if (!uri.IsAbsoluteUri)
            {
                return 0;
            }

            var urlWithoutTargets = $"{uri.Scheme}://{uri.Host}/";
            if (target.StartsWith(urlWithoutTargets, StringComparison.Ordinal))
            {
                // Returns the index of the slash after the host, so the application-path search
                // can match that leading slash.
                return urlWithoutTargets.Length - 1;
            }

            // The form with an explicit port is checked second.
            var urlWithTargets = $"{uri.Scheme}://{uri.Host}:{uri.Port}/";
            if (target.StartsWith(urlWithTargets, StringComparison.Ordinal))
            {
                return urlWithTargets.Length - 1;
            }

            return -1;
        }

        private static Boolean IsRecognizedExtension(String extension)
        {
			var lowerExtension = extension.ToLowerInvariant();
            return
                lowerExtension == ".aspx" ||
                lowerExtension == ".ashx" ||
                lowerExtension == ".asmx" ||
                lowerExtension == ".svc";
        }

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(UriSourceTagRangeHelper));
    }
}
