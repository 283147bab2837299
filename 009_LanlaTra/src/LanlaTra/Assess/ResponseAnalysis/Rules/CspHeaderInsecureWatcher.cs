/*
 * Reports a "csp-header-insecure" finding when a response's Content-Security-Policy header leaves
 * any checked directive unsafe. CheckResponse gets the header value through CspHeaderUtil.
 * Sanitize lowercases that value and fills a CspInstruction with each directive's raw value and a
 * secure flag. ShouldCreateFinding then combines those flags, and the filled instruction is
 * serialized as JSON into the finding's "data" property. Get and IndexOfDirective find a directive
 * only as a whole token, bounded by the string's start or end, ';' or whitespace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Assess.ResponseAnalysis.Instructions;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Utilities;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
	/// <summary>
	/// This class will analyze an HTTP response to find whether CSP is set properly
	/// </summary>
	public static class CspHeaderInsecureWatcher
	{
		public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
		{
			// Responses with a null or empty header list are skipped, and a null CSP header value
			// also produces no finding.
			if (response.ResponseHeaders != null && response.ResponseHeaders.Count != 0)
			{
				var headerValue = CspHeaderUtil.GetCspHeaderValue(response);
				if (headerValue != null)
				{
					var instruction = Sanitize(headerValue);
					if (ShouldCreateFinding(instruction))
					{
						Logging.LogDebug(() => $"SensorFinding [csp-header-insecure] found for: {response.RequestUrl}");
						var result = ResponseAnalyzer.CreateFinding("csp-header-insecure", response);
						var data = JsonUtil.SerializeObject(instruction);
						result.Properties.Add("data", data);
						findings.Add(result);
					}
				}
			}
		}
		private static CspInstruction Sanitize(string header)
		{
			var cspInstruction = new CspInstruction();

			var lowerCaseCspHeader = header.ToLower();

			bool WellConfiguredSrc(string value)
			{
				return !value.Contains("*");
			}

			bool WellConfiguredScript(string value)
			{
				return !value.Contains("unsafe-inline") && !value.Contains("unsafe-eval");
			}

			// If the whole header has no '*', every source directive passes the wildcard test.
			// Otherwise each directive's own value must be free of '*'.
			var headerWellConfigured = WellConfiguredSrc(lowerCaseCspHeader);

			if (!cspInstruction.BaseUriSecure)
			{
				// A missing directive gives null and an empty one gives "", and either leaves the
				// flag false. For example, "base-uri 'self'" gives the value "'self'", which is
				// non-empty and free of '*', so it is secure.
				var value = Get("base-uri", lowerCaseCspHeader);
				cspInstruction.BaseUriSecure = !string.IsNullOrEmpty(value) && (headerWellConfigured || WellConfiguredSrc(value));
				cspInstruction.BaseUriValue = value;
			}

			if (!cspInstruction.DefaultSrcSecure)
			{
				var value = Get("default-src", lowerCaseCspHeader);
				cspInstruction.DefaultSrcSecure = !string.IsNullOrEmpty(value) && (headerWellConfigured || WellConfiguredSrc(value));
				cspInstruction.DefaultSrcValue = value;
			}

			if (!cspInstruction.ConnectSrcSecure)
			{
				var value = Get("connect-src", lowerCaseCspHeader);
				cspInstruction.ConnectSrcSecure = !string.IsNullOrEmpty(value) && (headerWellConfigured || WellConfiguredSrc(value));
				cspInstruction.ConnectSrcValue = value;
			}

			if (!cspInstruction.FrameSrcSecure)
			{
				var value = Get("frame-src", lowerCaseCspHeader);
				cspInstruction.FrameSrcSecure = !string.IsNullOrEmpty(value) && (headerWellConfigured || WellConfiguredSrc(value));
				cspInstruction.FrameSrcValue = value;
			}

			if (!cspInstruction.MediaSrcSecure)
			{
				var value = Get("media-src", lowerCaseCspHeader);
				cspInstruction.MediaSrcSecure = !string.IsNullOrEmpty(value) && (headerWellConfigured || WellConfiguredSrc(value));
				cspInstruction.MediaSrcValue = value;
			}

			if (!cspInstruction.ObjectSrcSecure)
			{
				var value = Get("object-src", lowerCaseCspHeader);
				cspInstruction.ObjectSrcSecure = !string.IsNullOrEmpty(value) && (headerWellConfigured || WellConfiguredSrc(value));
				cspInstruction.ObjectSrcValue = value;
			}

			if (!cspInstruction.ScriptSrcSecure)
			{
				var value = Get("script-src", lowerCaseCspHeader);
				// script-src also fails on "unsafe-inline" or "unsafe-eval". For example,
				// "script-src 'self' 'unsafe-inline'" is insecure even without any '*'. style-src
				// and plugin-types use the same extra test.
				cspInstruction.ScriptSrcSecure = !string.IsNullOrEmpty(value) && (headerWellConfigured || WellConfiguredSrc(value)) && WellConfiguredScript(value);
				cspInstruction.ScriptSrcValue = value;
			}

			if (!cspInstruction.StyleSrcSecure)
			{
				var value = Get("style-src", lowerCaseCspHeader);
				cspInstruction.StyleSrcSecure = !string.IsNullOrEmpty(value) && (headerWellConfigured || WellConfiguredSrc(value)) && WellConfiguredScript(value);
				cspInstruction.StyleSrcValue = value;
			}

			if (!cspInstruction.FormActionSecure)
			{
				var value = Get("form-action", lowerCaseCspHeader);
				cspInstruction.FormActionSecure = !string.IsNullOrEmpty(value) && (headerWellConfigured || WellConfiguredSrc(value));
				cspInstruction.FormActionValue = value;
			}

			if (!cspInstruction.FrameAncestorsSecure)
			{
				var value = Get("frame-ancestors", lowerCaseCspHeader);
				cspInstruction.FrameAncestorsSecure = !string.IsNullOrEmpty(value) && (headerWellConfigured || WellConfiguredSrc(value));
				cspInstruction.FrameAncestorsValue = value;
			}

			if (!cspInstruction.PluginTypesSecure)
			{
				var value = Get("plugin-types", lowerCaseCspHeader);
				cspInstruction.PluginTypesSecure = !string.IsNullOrEmpty(value) && (headerWellConfigured || WellConfiguredSrc(value)) && WellConfiguredScript(value);
				cspInstruction.PluginTypesValue = value;
			}

			if (!cspInstruction.ReflectedXssSecure)
			{
				var value = Get(CspInstruction.REFLECTED_XSS, lowerCaseCspHeader);
				// Only an exact "1" counts, and Get does not trim. So "... 1; x" gives "1" and is
				// secure, while "... 1 ;" gives "1 " and is not.
				cspInstruction.ReflectedXssSecure = "1".Equals(value);
				cspInstruction.ReflectedXssValue = value;
			}

			return cspInstruction;
		}

		/// <summary>
		/// Finds the first match of the name as a whole directive. It skips the name plus one
		/// separator char and returns text up to the next ';' or end, untrimmed. For example,
		/// "default-src 'self'; x" gives "'self'". A name at the very end gives an empty value.
		/// </summary>
		private static string Get(string name, string header)
		{
			var valueIndex = IndexOfDirective(header, name);
			string value;
			if (valueIndex == -1) value = null;
			else
			{
				// Math.Min keeps the start inside the string when the name is the last text in it,
				// so Substring returns "" instead of throwing.
				valueIndex = Math.Min(valueIndex + name.Length + 1, header.Length);
				var endOfvalue = header.IndexOf(';', valueIndex);
				if (endOfvalue == -1) value = header.Substring(valueIndex);
				else value = header.Substring(valueIndex, endOfvalue - valueIndex);
			}
			return value;
		}

		private static int IndexOfDirective(string content, string settingName)
		{
			// The search is ordinal on the already lowercased header. A hit is rejected unless it
			// is bounded on both sides. For example, searching "script-src" inside
			// "script-src-elem" fails on the following '-', and scanning resumes one character
			// later.
			var index = content.IndexOf(settingName, StringComparison.Ordinal);
			while (index != -1)
			{
				var end = index + settingName.Length;
				var startOk = index == 0 || content[index - 1] == ';' || char.IsWhiteSpace(content[index - 1]);
				var endOk = end == content.Length || content[end] == ';' || char.IsWhiteSpace(content[end]);
				if (startOk && endOk)
				{
					return index;
				}

				index = content.IndexOf(settingName, index + 1, StringComparison.Ordinal);
			}

			return -1;
		}

		private static bool ShouldCreateFinding(CspInstruction cspInstruction)
		{
			// A finding is raised unless form-action, frame-ancestors, plugin-types, the
			// reflected-XSS directive, base-uri and the source directives are all secure. A header
			// that lacks any one of them is therefore reported.
			return !(
				cspInstruction.FormActionSecure &&
				cspInstruction.FrameAncestorsSecure &&
				cspInstruction.PluginTypesSecure &&
				cspInstruction.ReflectedXssSecure &&
				cspInstruction.BaseUriSecure &&
				AreSourcesSecure(cspInstruction)
			);
		}

		private static bool AreSourcesSecure(CspInstruction cspInstruction)
		{
			// With a secure default-src, a fetch directive that is absent or empty is accepted as
			// covered. One that is present but insecure still fails the check.
			if (cspInstruction.DefaultSrcSecure)
			{
				return
					(cspInstruction.FrameSrcSecure || string.IsNullOrEmpty(cspInstruction.FrameSrcValue)) &&
					(cspInstruction.ConnectSrcSecure || string.IsNullOrEmpty(cspInstruction.ConnectSrcValue)) &&
					(cspInstruction.MediaSrcSecure || string.IsNullOrEmpty(cspInstruction.MediaSrcValue)) &&
					(cspInstruction.ObjectSrcSecure || string.IsNullOrEmpty(cspInstruction.ObjectSrcValue)) &&
					(cspInstruction.ScriptSrcSecure || string.IsNullOrEmpty(cspInstruction.ScriptSrcValue)) &&
					(cspInstruction.StyleSrcSecure || string.IsNullOrEmpty(cspInstruction.StyleSrcValue));
			}

			// Without a secure default-src, each of the six fetch directives must be present and
			// secure on its own.
			return
				cspInstruction.ConnectSrcSecure &&
				cspInstruction.FrameSrcSecure &&
				cspInstruction.MediaSrcSecure &&
				cspInstruction.ObjectSrcSecure &&
				cspInstruction.ScriptSrcSecure &&
				cspInstruction.StyleSrcSecure;
		}
	}
}
