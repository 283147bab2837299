using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using LanlaTra.Utilities;

namespace LanlaTra.Model
{
	/// <summary>
	/// Interesting properties extracted from the HTTP Response.
	/// </summary>
	public class ResponseDefinition
	{
		//Internals
		private static readonly HashSet<string> SafeFileExtensions = new HashSet<string>{ ".css", ".gif", ".jpg", ".jpeg", ".js", ".png", ".eot", ".svg" /* skip some fonts */ };

		public List<TelrarioHttpHeader> ResponseHeaders { get; set; } = new List<TelrarioHttpHeader>();

		/// <summary>
		/// Relevant to replay!
		/// </summary>
		public string RequestUrl { get; set; }

		/// <summary>
		/// Heuristic; basically "OK" or NULL.
		/// </summary>
		public string ResponseStatus { get; set; }

		/// <summary>
		/// Response body, which is assumed to be UTF-8!
		/// </summary>
		public string ResponseBody { get; set; }

		/// <summary>
		/// Response body in bytes. Not serialized to JSON.
		/// </summary>
		public byte[] ResponseBodyBytes { get; set; }

		/// <summary>
        ///The http status code
		/// </summary>
		public int StatusCode { get; set; }

		/// <summary>
        /// True if the response is HTTPS only
		/// </summary>
		public bool IsSecureConnection { get; set; }

		/// <summary>
        /// Content Type
		/// </summary>
		public string ResponseContentType { get; set; }

		/// <summary>
		/// False if the response can be ignored
		/// </summary>
		/// <param name="contentType"></param>
		/// <returns></returns>
		public static bool ShouldContentTypeBeAnalyzed(string contentType)
		{
			// a PDF will be judged 'text' because PDFs may have links, so 'pdf' is a terminal node
			if (string.IsNullOrEmpty(contentType))
			{
				// A missing content type is analyzed rather than skipped, so unknown responses are
				// never dropped.
				return true;
			}
			// Order matters: the css and javascript checks run first so "text/css" and
			// "text/javascript" return false before the broader "text" match would accept them.
			if (contentType.IndexOf("css", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return false;
			}
			if (contentType.IndexOf("javascript", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return false;
			}
			if (contentType.IndexOf("html", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return true;
			}
			if (contentType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return true;
			}
			if (contentType.IndexOf("text", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return true;
			}
			if (contentType.IndexOf("soap", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return true;
			}
			if (contentType.IndexOf("xml", StringComparison.OrdinalIgnoreCase) >= 0)
			{
				return true;
			}

			// Anything matching none of the listed substrings, such as images or octet streams, is
			// skipped unless it mentions pdf.
			return contentType.IndexOf("pdf", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>
		/// Heuristic.
		/// </summary>
		/// <param name="requestUrl"></param>
		/// <returns></returns>
		public static bool IsFileExtensionForSafeFileType([NotNull] string requestUrl)
		{
			try
			{
				// The lookup is case-sensitive, so the extension must come back in the same
				// lower-case form as the set entries to match.
				var lc = PathUtil.GetFileExtension(requestUrl);
				return SafeFileExtensions.Contains(lc);
			}
			catch (ArgumentException)
			{
			}

			// A URL that makes the extension lookup throw ArgumentException is treated as not a
			// safe file type.
			return false;
		}
	}
}
