/*
 * Extension methods render an HTTP exchange as text into a StringBuilder. For a request they write
 * a request line with the absolute URI, then the client default headers, the request headers and
 * the content headers. For a response they write a status line, the response headers and,
 * optionally, the body. Values of Authorization and Proxy-Authorization are replaced with *** in
 * the client and request headers. Each method returns the same builder, so calls can be chained.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace NordaRel
{
    /// <summary>
    /// Writes HTTP request and response details for diagnostic logging
    /// </summary>
    public static class RequestWriterHelper
    {
		private static readonly string[] SensitiveHeaders = { "Authorization", "Proxy-Authorization" };

		/// <summary>
		/// Appends the request info.
		/// </summary>
		public static StringBuilder AppendRequestInfo(this StringBuilder sb, HttpRequestMessage httpRequest, HttpClient httpClient)
		{
		    var recreatedRequestPath = (httpRequest.RequestUri?.IsAbsoluteUri == true
		        ? httpRequest.RequestUri
		        : new System.Uri(httpClient.BaseAddress, httpRequest.RequestUri)).ToString();
			sb.AppendLine($"{httpRequest.Method} {recreatedRequestPath} HTTP/{httpRequest.Version} ");
			foreach (var header in httpClient.DefaultRequestHeaders)
			{
				sb.Append(string.Format("{0}: ", header.Key));
				sb.AppendLine(FormatHeaderValue(header.Key, header.Value));
			}
			foreach (var header in httpRequest.Headers)
			{
				sb.Append(string.Format("{0}: ", header.Key));
				sb.AppendLine(FormatHeaderValue(header.Key, header.Value));
			}
			if (httpRequest.Content != null && httpRequest.Content.Headers != null)
			{
				foreach (var contentHeader in httpRequest.Content.Headers.ToArray())
				{
					sb.Append(string.Format("{0}: ", contentHeader.Key));
					// Content headers are joined directly and do not go through FormatHeaderValue.
					sb.AppendLine(string.Join(", ", contentHeader.Value));
				}
			}

			return sb;
		}

		/// <summary>
		/// Appends the response info.
		/// </summary>
		public static StringBuilder AppendResponseInfo(this StringBuilder sb, HttpResponseMessage httpResponse, bool logResponseContent = true)
		{
			// The status is written as its number followed by the reason phrase, for example 404 -
			// Not Found.
			sb.Append($"{(int)httpResponse.StatusCode} - {httpResponse.ReasonPhrase}").AppendLine();
			foreach (var header in httpResponse.Headers)
			{
				sb.Append(string.Format("{0}: ", header.Key));
				sb.AppendLine(string.Join(", ", header.Value));
			}

			if(logResponseContent)
			{
				// Result blocks the calling thread until the whole body has been read into a
				// string. An empty body adds nothing.
				var content = httpResponse?.Content?.ReadAsStringAsync()?.Result;
				if (!string.IsNullOrEmpty(content))
				{
					sb.AppendLine().AppendLine(content);
				}
			}
			

			return sb;
		}

		private static string FormatHeaderValue(string name, IEnumerable<string> values)
		{
			// Names are compared ignoring case, so authorization is masked too, and all of its
			// values collapse into a single ***.
			if (SensitiveHeaders.Contains(name, StringComparer.OrdinalIgnoreCase)) return "***";
			return string.Join(", ", values);
		}
    }
}
