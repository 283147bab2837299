/*
 * Holds one captured HTTP response: the request URL, status, body as text and as bytes, headers,
 * content type and TLS flag. Two static checks decide what gets scanned.
 * ShouldContentTypeBeAnalyzed filters on substrings of the content type, and
 * IsFileExtensionForSafeFileType matches the URL's extension against a fixed set.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Utilities;

namespace LanlaTra.Model {
	public class ResponseDefinition {
		/// <summary>
		/// Entries carry a leading dot, and the default HashSet comparer makes lookups
		/// case-sensitive, so ".PNG" does not match.
		/// </summary>
		private static readonly HashSet<string> SafeFileExtensions = new HashSet<string> { ".css", ".gif", ".jpg", ".jpeg", ".js", ".png", ".eot", ".svg" };
		public string RequestUrl { get; set; }
		public string ResponseStatus { get; set; }
		public string ResponseBody { get; set; }
		public byte[] ResponseBodyBytes { get; set; }
		public int StatusCode { get; set; }
		public List<TelrarioHttpHeader> ResponseHeaders { get; set; } = [];
		public bool IsSecureConnection { get; set; }
		public string ResponseContentType { get; set; }

		public static bool ShouldContentTypeBeAnalyzed(string contentType) {
			// A missing or empty content type counts as analyzable, so responses without that
			// header are still scanned.
			if (contentType is null || string.IsNullOrEmpty(contentType)) {
				return true;
			}

			// This runs before the allow-list because "text/css" and "text/javascript" also
			// contain "text" and would otherwise return true.
			if (contentType.IndexOf("css", StringComparison.OrdinalIgnoreCase) >= 0
				|| contentType.IndexOf("javascript", StringComparison.OrdinalIgnoreCase) >= 0) {
				return false;
			}

			// Matching is a case-insensitive substring search, so "application/problem+json"
			// returns true and "image/png" returns false.
			return contentType.IndexOf("html", StringComparison.OrdinalIgnoreCase) >= 0
				   || contentType.IndexOf("text", StringComparison.OrdinalIgnoreCase) >= 0
				   || contentType.IndexOf("soap", StringComparison.OrdinalIgnoreCase) >= 0
				   || contentType.IndexOf("xml", StringComparison.OrdinalIgnoreCase) >= 0
				   || contentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0
				   || contentType.IndexOf("pdf", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		// Check for common suffixes that appear to be file extensions that Telrario cares about
		// only scan if we see the extension
		public static bool IsFileExtensionForSafeFileType(string requestUrl) {
			try {
				var ext = PathUtil.GetFileExtension(requestUrl);
				return SafeFileExtensions.Contains(ext);
			}
			catch (ArgumentException) {
				// requestUrl is mutable client input, this might fail 
			}

			// Only reached when GetFileExtension throws ArgumentException; such a URL is treated
			// as not having a listed extension.
			return false;
		}
	}

	public class TelrarioHttpHeader {
		public TelrarioHttpHeader() {}

		public TelrarioHttpHeader(string n, string v) {
			Name = n;
			Value = v;
		}

		public string Name { get; set; }

		public string Value { get; set; }

		public override string ToString() {
			return Name + ": " + Value;
		}
	}
}
