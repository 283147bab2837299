using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

using DalteNo.SensorsMessages;
using DalteNo.Utilities;

using LanlaTra.Model.Trace;

/// This set of rules looks for HTML pages asking the client to cache the content. 

namespace LanlaTra.Sensors.ResponseAnalysis.Rules
{
    public static class CacheControlWatcher
    {
        // Header constants
        private const string EXPIRES = "expires";
        private const string PRAGMA = "pragma";
        private const string CACHE_CONTROL = "cache-control";
        private const string NO_CACHE = "no-cache";
        private const string NO_STORE = "no-store";

        //Instruction types
        private const string INSTR_TYPE_HEADER = "Header";
        private const string INSTR_TYPE_META_TAG = "META tag";

        // Patterns
        private const string PATTERN_META_TAG_EXISTS = "<meta[^>]*?(\\/?)>";
        private const string PATTERN_META_TAG_CACHE_CONTROL_EXISTS = "\\shttp-equiv=('|\")?cache-control('|\")?";
        private const string PATTERN_META_TAG_PRAGMA_EXISTS = "\\shttp-equiv=('|\")?pragma('|\")?";
        private const string PATTERN_META_TAG_EXPIRES_EXISTS = "\\shttp-equiv=('|\")?expires('|\")?";
        private const string PATTERN_META_TAG_CONTENT_QUOTES = "(?<=\\scontent=['|\"]).+(?=['|\"])";
        private const string PATTERN_META_TAG_CONTENT_NO_QUOTES = "(?<=\\scontent=)\\S+";

        // Telemetry- data property name
        private const string PROPERTY_DATA_NAME = "data";

        /// <summary>
        /// This watcher looks for cache controls that prevent stale download.  
        /// Suggested header settings are:
        ///     Cache-Control: no-cache, no-store
        ///     Pragma: no-cache
        /// If meta tag settings are used (yuck), similar semantics should be used.
        /// 
        /// We should be flagging if we do not find settings for cache-control:no-cache and cache-control:no-store as headers or meta-tags.
        /// </summary>
        /// <param name="response"></param>
        /// <param name="findings"></param>
        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
        {
            // Only a status that begins with "404" is skipped. Other error statuses are still
            // checked.
            if (response?.ResponseStatus != null &&
                response.ResponseStatus.StartsWith("404", StringComparison.Ordinal))
            {
                // if page is not found, there's no reason to report cache concerns.
                return;
            }

            // Look for no-cache and no-store settings.
            bool foundCacheControlNoCache = false;
            bool foundCacheControlNoStore = false;

            // Track each instance of any header or meta tag that contains a cache instruction
            var cacheInstructions = new List<CacheInstruction>();

            // Analyze response headers
            if (response?.ResponseHeaders != null)
            {
                AnalyzeHeaders(response.ResponseHeaders, cacheInstructions, ref foundCacheControlNoCache, ref foundCacheControlNoStore);
            }

            // Analyze response HTML for cache instructions within meta tags
            if (!string.IsNullOrEmpty(response?.ResponseBody))
            {
                AnalyzeMetaTags(response.ResponseBody, cacheInstructions, ref foundCacheControlNoCache, ref foundCacheControlNoStore);
            }

            // Any cache rule definitions stored in `cacheInstructions` did not have proper cache instructions (i.e. no-cache and no-store)
            // Create a finding in telemetry and add to the results parameter
            if (!foundCacheControlNoCache || !foundCacheControlNoStore)
            {
                Logging.Log(LoggingLevel.DEBUG, () => $"SensorFinding [cache-controls-missing] found for: {response?.RequestUrl}");
                var finding = ResponseAnalyzer.CreateFinding("cache-controls-missing", response);
                PopulateDataProperty(finding, cacheInstructions);
                findings.Add(finding);
            }
        }

        /// <summary>
        /// Looks through all server response headers looking for cache control instructions and inspecting the value
        /// of the header.
        /// </summary>
        /// <param name="headers">response headers</param>
        /// <param name="instructions">list of any headers that have been found to contain cache instructions</param>
        /// <param name="foundNoCache">true if any header or meta-tag was found instructing no-cache</param>
        /// <param name="foundNoStore">true if any header or meta-tag was found instructing no-store</param>
        public static void AnalyzeHeaders(List<TelrarioHttpHeader> headers, List<CacheInstruction> instructions
            , ref bool foundNoCache, ref bool foundNoStore)
        {
            if (headers == null)
            {
                return;
            }

            foreach (var header in headers)
            {
                // Once both flags are set, the headers that follow are neither inspected nor
                // recorded.
                if (foundNoCache && foundNoStore)
                {
                    // No need to continue looking, found proper cache instructions.
                    return;
                }
                if (EXPIRES.Equals(header.Name, StringComparison.OrdinalIgnoreCase))
                {
                    // Save Expires instructions
                    instructions.Add(new CacheInstruction(INSTR_TYPE_HEADER, header.Name, header.Value));
                }
                else if (PRAGMA.Equals(header.Name, StringComparison.OrdinalIgnoreCase))
                {
                    // Save Pragma instructions
                    instructions.Add(new CacheInstruction(INSTR_TYPE_HEADER, header.Name, header.Value));
                }
                else if (CACHE_CONTROL.Equals(header.Name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(header.Value))
                {
                    // Look for NO_STORE and NO_CACHE in cache-control
                    if (!foundNoStore)
                    {
                        // This is a substring test, so a value like "no-store, private" counts.
                        foundNoStore = header.Value.ToLower().Contains(NO_STORE);
                    }

                    if (!foundNoCache)
                    {
                        foundNoCache = header.Value.ToLower().Contains(NO_CACHE);
                    }

                    // Save Cache-Control instructions
                    instructions.Add(new CacheInstruction(INSTR_TYPE_HEADER, header.Name, header.Value));
                }
            }
        }

        /// <summary>
        /// Looks through the HTML for meta tags, some of which may contain cache instructions.  Inspect the value of each cache 
        /// instruction found within a meta tag.
        /// </summary>
        /// <param name="htmlBody">HTML source of the response nody</param>
        /// <param name="cacheInstructions">list of any meta-tags that have been found to contain cache instructions</param>
        /// <param name="foundNoCache">true if any header or meta-tag was found instructing no-cache</param>
        /// <param name="foundNoStore">true if any header or meta-tag was found instructing no-store</param>
        public static void AnalyzeMetaTags(string htmlBody, List<CacheInstruction> cacheInstructions, ref bool foundNoCache, ref bool foundNoStore)
        {
            if (foundNoCache && foundNoStore)
            {
                // No need to continue looking, found proper cache instructions.
                return;
            }

            // Find Meta tags with customer=inner html for each meta tag
            MatchCollection metaTagMatches = Regex.Matches(htmlBody, PATTERN_META_TAG_EXISTS, RegexOptions.IgnoreCase);

            // look for cache-control, expires, and/or pragma responses

            if (metaTagMatches.Count > 0)
            {
                // For meta tags being evaluate -> see if compares against our cache-control, pragma, and expires patterns.
                foreach (Match metaTagMatch in metaTagMatches)
                {
                    if (foundNoCache && foundNoStore)
                    {
                        // No need to continue looking, found proper cache instructions.
                        return;
                    }

                    // Match cache control patterns
                    if (Regex.Match(metaTagMatch.Value, PATTERN_META_TAG_CACHE_CONTROL_EXISTS, RegexOptions.IgnoreCase).Success)
                    {
                        // Look for NO_STORE and NO_CACHE key words in first match.
                        Match match = Regex.Match(metaTagMatch.Value, PATTERN_META_TAG_CONTENT_QUOTES, RegexOptions.IgnoreCase);
                        if (match.Success)
                        {
                            if (!foundNoStore)
                            {
                                foundNoStore = match.Value.ToLower().Contains(NO_STORE);
                            }

                            if (!foundNoCache)
                            {
                                foundNoCache = match.Value.ToLower().Contains(NO_CACHE);
                            }

                            cacheInstructions.Add(new CacheInstruction(INSTR_TYPE_META_TAG, CACHE_CONTROL, metaTagMatch.Value));
                        }
                        else
                        {
                            match = Regex.Match(metaTagMatch.Value, PATTERN_META_TAG_CONTENT_NO_QUOTES, RegexOptions.IgnoreCase);
                            if (match.Success)
                            {
                                if (!foundNoStore)
                                {
                                    foundNoStore = match.Value.ToLower().Contains(NO_STORE);
                                }

                                if (!foundNoCache)
                                {
                                    foundNoCache = match.Value.ToLower().Contains(NO_CACHE);
                                }

                                cacheInstructions.Add(new CacheInstruction(INSTR_TYPE_META_TAG, CACHE_CONTROL, metaTagMatch.Value));
                            }
                        }
                    }

                    // Save pragma meta tag
                    Match pragmaMatch = Regex.Match(metaTagMatch.Value, PATTERN_META_TAG_PRAGMA_EXISTS, RegexOptions.IgnoreCase);
                    if (pragmaMatch.Success)
                    {
                        cacheInstructions.Add(new CacheInstruction(INSTR_TYPE_META_TAG, PRAGMA, pragmaMatch.Value));
                    }

                    // Save Expires meta tag
                    Match expiresMatch = Regex.Match(metaTagMatch.Value, PATTERN_META_TAG_EXPIRES_EXISTS, RegexOptions.IgnoreCase);
                    if (expiresMatch.Success)
                    {
                        cacheInstructions.Add(new CacheInstruction(INSTR_TYPE_META_TAG, EXPIRES, expiresMatch.Value));
                    }
                }
            }
        }

        /// <summary>
        /// Creates JSON of the cacheInstructions list and adds it to the findings data property.
        /// </summary>
        /// <param name="finding"></param>
        /// <param name="cacheInstructions"></param>
        private static void PopulateDataProperty(FindingSensors finding, List<CacheInstruction> cacheInstructions)
        {
            // Builds a JSON array of objects with type, name and value. An empty list gives "[]".
            // Items are joined by a comma and a newline.
            var dataJson = new StringBuilder("[");
            for (int i = 0; i < cacheInstructions.Count; i++)
            {
                var instruction = cacheInstructions[i];
                dataJson.AppendFormat("{{\"type\":\"{0}\",", instruction.InstructionType);
                dataJson.AppendFormat("\"name\":\"{0}\",", EscapeForJson(instruction.InstructionName));
                dataJson.AppendFormat("\"value\":\"{0}\"}}", EscapeForJson(instruction.Value));

                if (i < cacheInstructions.Count - 1)
                {
                    dataJson.AppendLine(",");
                }
            }
            dataJson.Append("]");
            finding.Properties.Add(PROPERTY_DATA_NAME, dataJson.ToString());
        }

        /// <summary>
        /// Cleans raw string so that we can build JSON for the CacheInstructions structure.
        /// </summary>
        /// <param name="rawString"></param>
        /// <returns></returns>
        private static string EscapeForJson(string rawString)
        {
            // Newlines are collapsed to spaces before backslashes are escaped, so no escape
            // sequence is doubled. A null value would throw here.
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

    /// <summary>
    /// Holds one header or meta tag that carries a cache directive, and is reported in the
    /// finding's data.
    /// </summary>
    public class CacheInstruction
    {
        public string InstructionType { get; set; }
        public string InstructionName { get; set; }
        public string Value { get; set; }

        public CacheInstruction(string instructionType, string instructionName, string value)
        {
            InstructionType = instructionType;
            InstructionName = instructionName;
            Value = value;
        }
    }
}
