/*
 * Finds where the tagged part of a URL string starts. If the path has a recognised ASP.NET or WCF
 * extension, the start is just past that extension. Otherwise the string is anchored at its root
 * or at its scheme-and-host prefix, and the start is just past the app path. A start outside
 * 0..target.Length is logged and returned as -1.
 */
using System;
using DalteNo.Logs;
using LanlaTra.Utilities;
using NLog;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators {
	public class UriSourceTagRangeHelper {
		private static readonly ILogger Logger = NLogManager.CreateLogger("UriSourceTagRangeHelper");

		private readonly string _appPathWithTrailingSlash;

		public UriSourceTagRangeHelper(string appPath)
		{
			// The trailing slash makes the app path match whole segments only, e.g. "/app" becomes
			// "/app/", so "/application" does not match.
			_appPathWithTrailingSlash = appPath;
			if (!_appPathWithTrailingSlash.EndsWith("/")) {
				_appPathWithTrailingSlash = _appPathWithTrailingSlash + "/";
			}

		}

		public int FindStart(Uri uri, string target) {
			int start = DetermineStart(uri, target);
			if (start >= 0 && start <= target.Length) {
				return start;
			}

			Logger.Trace(string.Format("FindStart returned an invalid start index: [{0}] for Uri: '{1}' and target: '{2}'", start, uri, target));
			return -1;
		}

		private int DetermineStart(Uri uri, string target){
			string extension = PathUtil.GetFileExtension(target);
			int end;
			if (!string.IsNullOrWhiteSpace(extension) && IsRecognizedExtension(extension)) {
				// found a .net/java style path.
				end = target.IndexOf(extension, StringComparison.InvariantCultureIgnoreCase);
				if (end > -1) {
					return end + extension.Length;
				}

				return -1;
			}

			int applicationPathStart = DetermineStartForApplication(uri, target);
			if (applicationPathStart == -1) {
				return -1;
			}

			// first try to find the app path token.
			int start = applicationPathStart;
			end = target.IndexOf(_appPathWithTrailingSlash, start, StringComparison.OrdinalIgnoreCase);
			if (end == -1) {
				return -1;
			}

			start = end;

            // skip past to the end of the app path token.
            return start + _appPathWithTrailingSlash.Length;
		}

		private int DetermineStartForApplication(Uri uri, string target) {
			if (target.StartsWith("/")) {
				return 0;
			}

			if (!uri.IsAbsoluteUri) {
				return 0;
			}

			// see if the target has the scheme+host name info.
			string rangeTestWithoutPort = uri.Scheme + "://" + uri.Host + "/";
			if (target.StartsWith(rangeTestWithoutPort, StringComparison.Ordinal)) {
				return rangeTestWithoutPort.Length - 1;
			}

			string rangeTestWithPort = string.Format("{0}://{1}:{2}/", uri.Scheme, uri.Host, uri.Port);
			if (target.StartsWith(rangeTestWithPort, StringComparison.Ordinal)) {
				return rangeTestWithPort.Length - 1;
			}

			return -1;
		}

		private static bool IsRecognizedExtension(string extension) {
			string lowerCaseExtension = extension.ToLowerInvariant();
			switch (lowerCaseExtension) {
				case ".aspx":
				case ".ashx":
				case ".asmx":
				case ".svc":
					return true;
			}

			return false;
		}
	}
}
