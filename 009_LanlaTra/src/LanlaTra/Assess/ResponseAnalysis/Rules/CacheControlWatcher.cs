using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
	/// <summary>
	/// This class will analyze an HTTP response to find whether Cache-Control is set properly
	/// </summary>
	public static class CacheControlWatcher
	{
		private const string EXPIRES = "expires";
		private const string PRAGMA = "pragma";
		private const string CACHECONTROL = "cache-control";
		private const string NOCACHE = "no-cache";
		private const string NOSTORE = "no-store";
		private const string HEADER = "Header";
		private const string METATAG = "META tag";
		private const string META_TAG_PATTERN = "<meta[^>]*?(\\/?)>";
		private const string CACHE_PATTERN = "\\shttp-equiv=('|\")?cache-control('|\")?";
		private const string PRAGMA_PATTERN = "\\shttp-equiv=('|\")?pragma('|\")?";
		private const string EXPIRES_PATTERN = "\\shttp-equiv=('|\")?expires('|\")?";
		private const string CONTENT_VALUE_PATTERN = "(?<=\\scontent=['|\"]).+(?=['|\"])";
		private const string CONTENT_VALUE_PATTERN_NQ = "(?<=\\scontent=)\\S+";

		/// <summary>
		/// Records a "cache-controls-missing" finding unless both no-cache and no-store were seen
		/// across headers and META tags combined. Responses whose status starts with "404" are
		/// skipped; a null response or status still goes through and is treated as not a 404.
		/// </summary>
		public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
		{
			if (response?.ResponseStatus == null || !response.ResponseStatus.StartsWith("404", StringComparison.Ordinal))
			{
				var foundNoCache = false;
				var foundNoStore = false;
				var cacheInstructions = new List<CacheInstruction>();

				// Check headers first
				if (response?.ResponseHeaders != null)
				{
					AnalyzeHeaders(response.ResponseHeaders, cacheInstructions, ref foundNoCache, ref foundNoStore);
				}

				// If we have not found a value for response control, check META tags
				if (!string.IsNullOrEmpty(response?.ResponseBody))
				{
					AnalyzeMetaTags(response.ResponseBody, cacheInstructions, ref foundNoCache, ref foundNoStore);
				}

				// If we did find 'no-cache' and 'no-store', do not return a sensor finding
				if (!foundNoCache || !foundNoStore)
				{
					Logging.LogDebug(() => $"SensorFinding [cache-controls-missing] found for: {response?.RequestUrl}");
					var result = ResponseAnalyzer.CreateFinding("cache-controls-missing", response);
					SetFindingProperties(result, cacheInstructions);
					findings.Add(result);
				}
			}
		}

		///  <summary>
		///  Analyzes a headers value to find any cache instructions
		///  </summary>
		///  <param name="headers">The list of headers to analyze</param>
		///  <param name="instructions">The cache instructions to add to</param>
		///  <param name="foundNoCache">Whether we already found a header or meta tag with "no-cache"</param>
		/// <param name="foundNoStore">Whether we already found a header or meta tag with "no-store"</param>
		public static void AnalyzeHeaders(
			List < TelrarioHttpHeader > headers,
			List < CacheInstruction > instructions,
			ref bool foundNoCache,
			ref bool foundNoStore)
		{
			if (headers == null)
				return;

			foreach (var header in headers)
			{
				if (foundNoCache && foundNoStore)
					return;

				if (EXPIRES.Equals(header.Name, StringComparison.OrdinalIgnoreCase))
				{
					instructions.Add(new CacheInstruction(HEADER, header.Name, header.Value));
				}
				else if (PRAGMA.Equals(header.Name, StringComparison.OrdinalIgnoreCase))
				{
					instructions.Add( new CacheInstruction( HEADER, header.Name, header.Value));
				}
				else if (CACHECONTROL.Equals(header.Name, StringComparison.OrdinalIgnoreCase))
				{
					if (!string.IsNullOrEmpty(header.Value))
					{
						// Plain substring test on the lowercased value, so "no-store" inside any
						// longer token also counts.
						foundNoStore = foundNoStore || header.Value.ToLower().Contains(NOSTORE);
						foundNoCache = foundNoCache || header.Value.ToLower().Contains(NOCACHE);
						instructions.Add(new CacheInstruction(HEADER, header.Name, header.Value));
					}
				}
			}
		}

		/// <summary>
		/// Analyzes a list of META tags to find any cache instructions
		/// </summary>
		/// <param name="htmlBody">The HTML Body that might contain the META tags</param>
		/// <param name="cacheInstructions">The cache instructions to add to</param>
		/// <param name="foundNoCache">Whether we already found a header or meta tag with "no-cache"</param>
		/// <param name="foundNoStore">Whether we already found a header or meta tag with "no-store"</param>
		public static void AnalyzeMetaTags(string htmlBody, List<CacheInstruction> cacheInstructions, ref bool foundNoCache, ref bool foundNoStore)
		{
			// The flags are passed by ref from the header pass, so META tags are only scanned
			// while one of the two directives is still missing.
			if (foundNoCache && foundNoStore)
				return;

			var metaTags = Regex.Matches(htmlBody, META_TAG_PATTERN, RegexOptions.IgnoreCase);
			if (metaTags.Count > 0)
			{
				foreach (Match metaTag in metaTags)
				{
					if (foundNoCache && foundNoStore)
						return;

					if (Regex.Match(metaTag.Value, CACHE_PATTERN, RegexOptions.IgnoreCase).Success)
					{
						// Tries the quoted content value first. Because ".+" is greedy, it runs to
						// the last quote in the tag.
						var cacheControlValue = Regex.Match(metaTag.Value, CONTENT_VALUE_PATTERN, RegexOptions.IgnoreCase);
						if (cacheControlValue.Success)
						{
							foundNoStore = foundNoStore || cacheControlValue.Value.ToLower().Contains(NOSTORE);
							foundNoCache = foundNoCache || cacheControlValue.Value.ToLower().Contains(NOCACHE);
							cacheInstructions.Add(new CacheInstruction(METATAG, CACHECONTROL, metaTag.Value));
						}
						else
						{
							// Falls back to an unquoted content value, up to the next whitespace.
							cacheControlValue = Regex.Match(metaTag.Value, CONTENT_VALUE_PATTERN_NQ, RegexOptions.IgnoreCase);
							if (cacheControlValue.Success)
							{
								foundNoStore = foundNoStore || cacheControlValue.Value.ToLower().Contains(NOSTORE);
								foundNoCache = foundNoCache || cacheControlValue.Value.ToLower().Contains(NOCACHE);
								cacheInstructions.Add(new CacheInstruction(METATAG, CACHECONTROL, metaTag.Value));
							}
						}
					}

					var pragmaValue = Regex.Match(metaTag.Value, PRAGMA_PATTERN, RegexOptions.IgnoreCase);
					if (pragmaValue.Success)
					{
						cacheInstructions.Add(new CacheInstruction(METATAG, PRAGMA, pragmaValue.Value));
					}

					var expiresValue = Regex.Match(metaTag.Value, EXPIRES_PATTERN, RegexOptions.IgnoreCase);
					if (expiresValue.Success)
					{
						cacheInstructions.Add(new CacheInstruction(METATAG, EXPIRES, expiresValue.Value));
					}
				}
			}
		}

		/// <summary>
		/// Builds a JSON array by hand, one object per instruction, joined by "," and a newline. An
		/// empty list gives "[]". The type is written without escaping because it is always HEADER
		/// or METATAG.
		/// </summary>
		private static void SetFindingProperties(FindingSensors finding, List <CacheInstruction> cacheInstructions)
		{
			// Build the Cache Instruction JSON for the sensor finding
			var data = new StringBuilder("[");
			for (var i = 0; i < cacheInstructions.Count; i++)
			{
				var ci = cacheInstructions[i];
				data.AppendFormat("{{\"type\":\"{0}\",", ci.InstructionType);
				data.AppendFormat("\"name\":\"{0}\",", Stringify(ci.InstructionName));
				data.AppendFormat("\"value\":\"{0}\"}}", Stringify(ci.Value));
				if (i < cacheInstructions.Count - 1)
				{
					data.AppendLine(",");
				}
			}

			data.Append("]");
			finding.Properties.Add("data", data.ToString());
		}

		static string Stringify(string source)
		{
			return source.Replace("\r\n", " ")
				.Replace("\r", " ")
				.Replace("\n", " ")
				.Replace("\\", "\\\\")
				.Replace("\"", "\\\"")
				.Replace("=", "\\u003d")
				.Replace("<", "\\u003c")
				.Replace(">", "\\u003e");
		}
	}
}
