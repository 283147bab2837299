/*
 * Raises a cache-controls-missing finding for a response unless both no-cache and no-store are
 * found, counting its HTTP headers and its HTML meta tags together. CheckResponse passes the same
 * two flags by reference to AnalyzeHeaders and then to AnalyzeMetaTags, so a directive found in
 * either place counts, and each scan stops once both are set. Each relevant header or tag seen
 * along the way is recorded as a CacheInstruction, and these records are serialised into the
 * finding's data property.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using NLog;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    public static class CacheControlWatcher
    {
        const string Expires = "expires";
        const string Pragma = "pragma";
        const string CacheControl = "cache-control";
        const string NoCache = "no-cache";
        const string NoStore = "no-store";
        const string InstrTypeHeader = "Header";
        const string InstrTypeMetaTag = "META tag";

        const string PatternMetaTagExists         = "<meta[^>]*?(\\/?)>";
        const string PatternMetaTagCacheControlExists = "\\shttp-equiv=('|\")?cache-control('|\")?";
        const string PatternMetaTagPragmaExists   = "\\shttp-equiv=('|\")?pragma('|\")?";
        const string PatternMetaTagExpiresExists  = "\\shttp-equiv=('|\")?expires('|\")?";
        /// <summary>
        /// Takes everything from the first quote after content= to the last quote in the tag,
        /// because .+ is greedy. The bracket class also accepts '|' as a quote.
        /// </summary>
        const string PatternMetaTagContentQuotes  = "(?<=\\scontent=['|\"]).+(?=['|\"])";
        /// <summary>
        /// Fallback for unquoted content: the run of non-space characters after content=.
        /// </summary>
        const string PatternMetaTagContentNoQuotes = "(?<=\\scontent=)\\S+";

        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
        {
            // Responses whose status starts with 404 never produce this finding.
            if (response?.ResponseStatus != null &&
                response.ResponseStatus.StartsWith("404", StringComparison.Ordinal))
            {
                return;
            }

            bool cacheIsControlled = false;
            bool rtrnValue = false;
            var cacheInstructions = new List<CacheInstruction>();

            // Analyze http response
            if (response?.ResponseHeaders != null) {
                AnalyzeHeaders(response.ResponseHeaders, cacheInstructions, ref cacheIsControlled, ref rtrnValue);
            }

            // Analyze html response META tags
            if (!string.IsNullOrEmpty(response?.ResponseBody)) {
                AnalyzeMetaTags(response.ResponseBody, cacheInstructions, ref cacheIsControlled, ref rtrnValue);
            }

            // cacheIsControlled carries the no-cache flag and rtrnValue the no-store flag. A
            // finding is added when either is still false, so a header of only "no-cache" still
            // yields one.
            if (!(cacheIsControlled && rtrnValue)) {

                // Populate finding properties
                var finding = ResponseAnalyzer.CreateFinding("cache-controls-missing", response);
                // The data property is added only when something cache-related was seen.
                if (cacheInstructions.Count > 0) {
                    PopulateDataProperty(finding, cacheInstructions);
                }

                // Send notification
                Logging.LogDebug(() => $"SensorFinding [cache-controls-missing] found for: {response?.RequestUrl}");
                findings.Add(finding);
            }
        }

        public static void AnalyzeHeaders(List<TelrarioHttpHeader> headers, List<CacheInstruction> instructions,
            ref bool foundNoCache, ref bool foundNoStore)
        {
            if (headers == null)
            {
                return;
            }
            foreach (var header in headers)
            {
                if (foundNoCache && foundNoStore)
                {
                    return;
                }

                if (Expires.Equals(header.Name, StringComparison.OrdinalIgnoreCase)) {
                    instructions.Add(new CacheInstruction(InstrTypeHeader, header.Name, header.Value));
                }
                else if (Pragma.Equals(header.Name, StringComparison.OrdinalIgnoreCase)) {
                    instructions.Add(new CacheInstruction(InstrTypeHeader, header.Name, header.Value));
                }
                else if (CacheControl.Equals(header.Name, StringComparison.OrdinalIgnoreCase)) {
                    if (!string.IsNullOrEmpty(header.Value)) {
                        foundNoStore = foundNoStore || header.Value.ToLower().Contains(NoStore);
                        foundNoCache = foundNoCache || header.Value.ToLower().Contains(NoCache);
                        instructions.Add(new CacheInstruction(InstrTypeHeader, header.Name, header.Value));
                    }
                }
            }
        }

        public static void AnalyzeMetaTags(string htmlBody, List<CacheInstruction> cacheInstructions,
            ref bool foundNoCache, ref bool foundNoStore) {


            // When the headers have already set both flags, the body is not scanned and no
            // meta-tag instructions are recorded.
            if (foundNoCache && foundNoStore) {
                return;
            }

            var metaTags = Regex.Matches(htmlBody, PatternMetaTagExists, RegexOptions.IgnoreCase);
            if (metaTags.Count <= 0) {
                return;//This is the most common short curcuit.
            }

            foreach (Match match in metaTags)
            {
                if (foundNoCache && foundNoStore) {
                    return;
                }

                // A cache-control meta tag is recorded, with the whole tag as its value, only when
                // a content attribute is found.
                if (Regex.Match(match.Value, PatternMetaTagCacheControlExists, RegexOptions.IgnoreCase).Success) {
                    Match contentQuotesMatch = Regex.Match(match.Value, PatternMetaTagContentQuotes, RegexOptions.IgnoreCase);
                    if (contentQuotesMatch.Success) {
                        foundNoStore = foundNoStore || contentQuotesMatch.Value.ToLower().Contains(NoStore);
                        foundNoCache = foundNoCache || contentQuotesMatch.Value.ToLower().Contains(NoCache);
                        cacheInstructions.Add(new CacheInstruction(InstrTypeMetaTag, CacheControl, match.Value));
                    }
                    else {
                        Match contentNoQuotesMatch = Regex.Match(match.Value, PatternMetaTagContentNoQuotes, RegexOptions.IgnoreCase);
                        if (contentNoQuotesMatch.Success) {
                            foundNoStore = foundNoStore || contentNoQuotesMatch.Value.ToLower().Contains(NoStore);
                            foundNoCache = foundNoCache || contentNoQuotesMatch.Value.ToLower().Contains(NoCache);
                            cacheInstructions.Add(new CacheInstruction(InstrTypeMetaTag, CacheControl, match.Value));
                        }
                    }
                }

                Match pragmaMatch = Regex.Match(match.Value, PatternMetaTagPragmaExists, RegexOptions.IgnoreCase);
                if (pragmaMatch.Success) {
                    cacheInstructions.Add(new CacheInstruction(InstrTypeMetaTag, Pragma, pragmaMatch.Value));
                }

                Match expiresMatch = Regex.Match(match.Value, PatternMetaTagExpiresExists, RegexOptions.IgnoreCase);
                if (expiresMatch.Success) {
                    cacheInstructions.Add(new CacheInstruction(InstrTypeMetaTag, Expires, expiresMatch.Value));
                }
            }
        }

        /// <summary>
        /// Writes a JSON array of {type, name, value} objects by hand, separating items with a
        /// comma and a line break. type is written unescaped; here it is one of InstrTypeHeader or
        /// InstrTypeMetaTag.
        /// </summary>
        private static void PopulateDataProperty(FindingSensors finding, List<CacheInstruction> cacheInstructions)
        {
            var builder = new StringBuilder("[");
            for (int i = 0; i < cacheInstructions.Count; i++)
            {
                var instruction = cacheInstructions[i];
                builder.AppendFormat("{{\"type\":\"{0}\",", instruction.InstructionType);
                builder.AppendFormat("\"name\":\"{0}\",", EscapeForJson(instruction.InstructionName));
                builder.AppendFormat("\"value\":\"{0}\"}}", EscapeForJson(instruction.Value));
                if (i < cacheInstructions.Count - 1)
                {
                    builder.AppendLine(",");
                }
            }
            builder.Append("]");
            finding.Properties.Add("data", builder.ToString());
        }

        private static string EscapeForJson(string rawString)
        {
            return rawString.Replace("\r\n", " ")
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
