using DalteNo.Logs;
using DalteNo.SensorsMessages;
using LanlaTra.Model.Trace;
using LanlaTra.ObservedPath;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace LanlaTra.Assess.ResponseAnalysis.Rules {
    /// <summary>
    /// Insecure HTTP Response
    /// 
    /// Categories:
    //  http://cwe.mitre.org/data/definitions/16.html
    //  https://www.owasp.org/index.php/Information_Leakage_and_Improper_Error_Handling
    //  http://capec.mitre.org/data/definitions/59.html
    /// </summary>
    public static class CacheControlWatcher {

        private const string EXPIRES = "expires";
        private const string PRAGMA = "pragma";
        private const string CACHE_CONTROL = "cache-control";
        private const string NO_CACHE = "no-cache";
        private const string NO_STORE = "no-store";

        /// <summary>
        /// These type labels are written verbatim into the "type" field of the data JSON.
        /// </summary>
        private const string INSTR_TYPE_HEADER = "Header";
        private const string INSTR_TYPE_META_TAG = "META tag";

        /// <summary>
        /// Each meta tag runs up to its first '&gt;'. The http-equiv patterns need whitespace
        /// before the attribute and allow optional quotes. For content, the quoted form's greedy .+
        /// runs to the last quote in the tag, and the unquoted form takes the run of non-space
        /// characters.
        /// </summary>
        private const string PATTERN_META_TAG_EXISTS = @"<meta[^>]*?(\/?)>";
        private const string PATTERN_META_TAG_CACHE_CONTROL_EXISTS = "\\shttp-equiv=('|\")?cache-control('|\")?";
        private const string PATTERN_META_TAG_PRAGMA_EXISTS = "\\shttp-equiv=('|\")?pragma('|\")?";
        private const string PATTERN_META_TAG_EXPIRES_EXISTS = "\\shttp-equiv=('|\")?expires('|\")?";

        private const string PATTERN_META_TAG_CONTENT_QUOTES = "(?<=\\scontent=['|\"]).+(?=['|\"])";
        private const string PATTERN_META_TAG_CONTENT_NO_QUOTES = @"(?<=\scontent=)\S+";

        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings) {
            // When the response status indicates not found, this response rule should be ignored for that response.
            if (response?.ResponseStatus != null && response.ResponseStatus.StartsWith("404", StringComparison.Ordinal)) {
                return;
            }

            bool noCache = false;
            bool noStore = false;

            List<CacheInstruction> cacheInstructions = new List<CacheInstruction>();

            if (response?.ResponseHeaders != null) {
                AnalyzeHeaders(response.ResponseHeaders, cacheInstructions, ref noCache, ref noStore);
            }

            if (!string.IsNullOrEmpty(response?.ResponseBody)) {
                AnalyzeMetaTags(response.ResponseBody, cacheInstructions, ref noCache, ref noStore);
            }

            // A finding is made unless both directives were seen. "Cache-Control: no-cache" alone
            // leaves noStore false and reports. "no-cache, no-store", in one header or split
            // between a header and a meta tag, suppresses it.
            if (!noCache || !noStore) {
                Logging.LogDebug(() => "SensorFinding [cache-controls-missing] found for: " + response?.RequestUrl);
                FindingSensors finding = ResponseAnalyzer.CreateFinding("cache-controls-missing", response);
                PopulateDataProperty(finding, cacheInstructions);
                findings.Add(finding);
            }
        }

        public static void AnalyzeHeaders(List<TelrarioHttpHeader> headers,
            List<CacheInstruction> instructions, ref bool foundNoCache, ref bool foundNoStore) {
            if (headers == null) {
                return;
            }

            foreach (TelrarioHttpHeader header in headers) {
                // Inner loop to evaluate headers stops once both matches have been found
                if (foundNoCache & foundNoStore) {
                    return;
                }

                if (EXPIRES.Equals(header.Name, StringComparison.OrdinalIgnoreCase)) {
                    instructions.Add(new CacheInstruction(INSTR_TYPE_HEADER, header.Name, header.Value));
                } else if (PRAGMA.Equals(header.Name, StringComparison.OrdinalIgnoreCase)) {
                    instructions.Add(new CacheInstruction(INSTR_TYPE_HEADER, header.Name, header.Value));
                } else if (CACHE_CONTROL.Equals(header.Name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(header.Value)) {
                    foundNoStore = foundNoStore || header.Value.ToLower().Contains(NO_STORE);
                    foundNoCache = foundNoCache || header.Value.ToLower().Contains(NO_CACHE);
                    instructions.Add(new CacheInstruction(INSTR_TYPE_HEADER, header.Name, header.Value));
                }
            }
        }

        /// <summary>
        /// Called after the headers are analyzed, so it returns at once without running any regex
        /// when the headers already supplied both directives.
        /// </summary>
        public static void AnalyzeMetaTags(string htmlBody, List<CacheInstruction> cacheInstructions, ref bool foundNoCache, ref bool foundNoStore) {
            // Outer loop to stop scanning the response body once everything is found
            if (foundNoCache & foundNoStore) {
                return;
            }

            MatchCollection matches = Regex.Matches(htmlBody, PATTERN_META_TAG_EXISTS, RegexOptions.IgnoreCase);
            if (matches.Count > 0) {
                foreach (Match match in matches) {
                    // Inner loop to stop evaluating meta they're no longer needed
                    if (foundNoCache & foundNoStore) {
                        return;
                    }

                    Match cacheControlMatch = Regex.Match(match.Value, PATTERN_META_TAG_CACHE_CONTROL_EXISTS, RegexOptions.IgnoreCase);
                    if (cacheControlMatch.Success) {
                        // The quoted content is tried first, and the unquoted form only when no
                        // quoted one matches. In either case the instruction stores the whole meta
                        // tag, not just the content.
                        Match contentMatch = Regex.Match(match.Value, PATTERN_META_TAG_CONTENT_QUOTES, RegexOptions.IgnoreCase);
                        if (contentMatch.Success) {
                            foundNoStore = foundNoStore || contentMatch.Value.ToLower().Contains(NO_STORE);
                            foundNoCache = foundNoCache || contentMatch.Value.ToLower().Contains(NO_CACHE);
                            cacheInstructions.Add(new CacheInstruction(INSTR_TYPE_META_TAG, CACHE_CONTROL, match.Value));
                        } else {
                            Match contentNoQuotesMatch = Regex.Match(match.Value, PATTERN_META_TAG_CONTENT_NO_QUOTES, RegexOptions.IgnoreCase);
                            if (contentNoQuotesMatch.Success) {
                                foundNoStore = foundNoStore || contentNoQuotesMatch.Value.ToLower().Contains(NO_STORE);
                                foundNoCache = foundNoCache || contentNoQuotesMatch.Value.ToLower().Contains(NO_CACHE);
                                cacheInstructions.Add(new CacheInstruction(INSTR_TYPE_META_TAG, CACHE_CONTROL, match.Value));
                            }
                        }
                    }

                    Match pragmaMatch = Regex.Match(match.Value, PATTERN_META_TAG_PRAGMA_EXISTS, RegexOptions.IgnoreCase);
                    if (pragmaMatch.Success) {
                        cacheInstructions.Add(new CacheInstruction(INSTR_TYPE_META_TAG, PRAGMA, pragmaMatch.Value));
                    }

                    Match expiresMatch = Regex.Match(match.Value, PATTERN_META_TAG_EXPIRES_EXISTS, RegexOptions.IgnoreCase);
                    if (expiresMatch.Success) {
                        cacheInstructions.Add(new CacheInstruction(INSTR_TYPE_META_TAG, EXPIRES, expiresMatch.Value));
                    }
                }
            }
        }

        /// <summary>
        /// Produces text like [{"type":"Header","name":"Cache-Control","value":"no-cache"}], with a
        /// comma and line break between entries. An empty list gives "[]". The type is not escaped
        /// because it is always one of the two constants.
        /// </summary>
        private static void PopulateDataProperty(FindingSensors finding, List<CacheInstruction> cacheInstructions) {
            StringBuilder instructions = new StringBuilder("[");
            for (int i = 0; i < cacheInstructions.Count; i++) {
                CacheInstruction instruction = cacheInstructions[i];

                instructions.AppendFormat("{{\"type\":\"{0}\",", instruction.InstructionType);
                instructions.AppendFormat("\"name\":\"{0}\",", EscapeForJson(instruction.InstructionName));
                instructions.AppendFormat("\"value\":\"{0}\"}}", EscapeForJson(instruction.Value));
                if (i < cacheInstructions.Count - 1) {
                    instructions.AppendLine(",");
                }
            }
            instructions.Append("]");

            finding.Properties.Add("data", instructions.ToString());
        }

        private static string EscapeForJson(string rawString) {
            return rawString
                .Replace("\r\n", " ")
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Replace(@"\", @"\\")
                .Replace(@"""", @"\""")
                .Replace(@"=", @"\u003d")
                .Replace(@"<", @"\u003c")
                .Replace(@">", @"\u003e");
        }
    }

    /// <summary>
    /// InstructionType holds one of the two type labels, InstructionName the header or directive
    /// name, and Value the raw text recorded for it.
    /// </summary>
    public class CacheInstruction {
        public string InstructionType { get; set; }
        public string InstructionName { get; set; }
        public string Value { get; set; }

        public CacheInstruction(string instructionType, string instructionName, string value) {
            InstructionType = instructionType;
            InstructionName = instructionName;
            Value = value;
        }
    }
}
