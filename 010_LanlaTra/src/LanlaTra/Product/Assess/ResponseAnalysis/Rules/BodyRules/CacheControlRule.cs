using LanlaTra.Sensors.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Findings;
using NLog;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.BodyRules
{
    public class CacheControlRule : DisableAwareRule, IBodyRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("CacheControlRule");
        private const string Expires = "expires";
        private const string Pragma = "pragma";
        private const string CacheControl = "cache-control";
        private const string NoCache = "no-cache";
        private const string NoStore = "no-store";
        private const string InstrTypeHeader = "Header";
        private const string InstrTypeMetaTag = "META tag";
        /// <summary>
        /// Matches each META tag lazily up to its first '&gt;'; the http-equiv and content patterns
        /// below are then run on that tag text only.
        /// </summary>
        private const string PatternMetaTagExists = "<meta[^>]*?(\\/?)>";
        private const string PatternMetaTagCacheControlExists = "\\shttp-equiv=('|\")?cache-control('|\")?";
        private const string PatternMetaTagPragmaExists = "\\shttp-equiv=('|\")?pragma('|\")?";
        private const string PatternMetaTagExpiresExists = "\\shttp-equiv=('|\")?expires('|\")?";
        /// <summary>
        /// The greedy .+ runs to the last quote in the tag, so content="no-cache, no-store" /&gt;
        /// yields no-cache, no-store; the unquoted form below takes the non-space run after
        /// content=.
        /// </summary>
        private const string PatternMetaTagContentQuotes = "(?<=\\scontent=['|\"]).+(?=['|\"])";
        private const string PatternMetaTagContentNoQuotes = "(?<=\\scontent=)\\S+";

        public string Name => "cache-controls-missing";
        public bool Enabled => IsEnabled;

        public CacheControlRule(IConfiguration config): base("cache-controls-missing", config)
        {}

        public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response, string responseBody) 
        {
            if (!Enabled)
            {
                yield break;
            }

            if (response == null)
            {
                yield break;
            }

            //404 responses are alright to be cached
            if (response.ResponseStatus != null
                && response.ResponseStatus.StartsWith("404", StringComparison.Ordinal))
            {
                yield break;
            }

            // Each flag turns true once any Cache-Control header or META value contains its
            // directive; a finding is suppressed only when both end up true.
            var foundNoCache = false;
            var foundNoStore = false;
            var cacheInstructions = new List<CacheInstruction>();
            if (response.ResponseHeaders != null )
            {
                // Headers go first, so if they already set both flags AnalyzeMetaTags returns
                // without scanning the body.
                AnalyzeHeaders(response.ResponseHeaders, cacheInstructions, ref foundNoCache, ref foundNoStore);
            }

            if (!string.IsNullOrEmpty(responseBody))
            {
                AnalyzeMetaTags(responseBody, cacheInstructions, ref foundNoCache, ref foundNoStore);
            }

            // With Cache-Control: no-cache, no-store nothing is reported; with only private,
            // no-store a finding is raised below.
            if (foundNoCache && foundNoStore)
            {
                yield break;
            }

            Logger.Debug(() => $"{"SensorFinding [" + Name + "] found for: "}{response.RequestUrl}");

            var finding = new FindingSensors(Name);
            PopulateDataProperty(finding, cacheInstructions);

            yield return finding;
        }

        public static void AnalyzeHeaders(List<TelrarioHttpHeader> headers, List<CacheInstruction> instructions, ref bool foundNoCache, ref bool foundNoStore)
        {
            if (headers == null)
            {
                return;
            }

            foreach (var header in headers)
            {
                // Once both flags are true, later headers are not recorded.
                if (foundNoCache && foundNoStore)
                {
                    return;
                }
                if (Expires.Equals(header.Name, StringComparison.OrdinalIgnoreCase))
                {
                    instructions.Add(new CacheInstruction(InstrTypeHeader, header.Name, header.Value));
                    continue;
                }
                if (Pragma.Equals(header.Name, StringComparison.OrdinalIgnoreCase))
                {
                    instructions.Add(new CacheInstruction(InstrTypeHeader, header.Name, header.Value));
                    continue;
                }
                if (!CacheControl.Equals(header.Name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // A Cache-Control header with an empty value is neither recorded nor counted.
                if (string.IsNullOrEmpty(header.Value))
                {
                    continue;
                }
                
                // Substring checks on the lowercased value accept the directives in any order.
                // They may also be split across several Cache-Control headers, because the flags
                // only go from false to true.
                foundNoStore = foundNoStore || header.Value.ToLower().Contains(NoStore);
                foundNoCache = foundNoCache || header.Value.ToLower().Contains(NoCache);
                instructions.Add(new CacheInstruction(InstrTypeHeader, header.Name, header.Value));
            }
        }

        public static void AnalyzeMetaTags(string htmlBody, List<CacheInstruction> cacheInstructions, ref bool foundNoCache, ref bool foundNoStore)
        {
            if (foundNoCache && foundNoStore)
            {
                return;
            }

            MatchCollection matches = Regex.Matches(htmlBody, PatternMetaTagExists, RegexOptions.IgnoreCase);
            if (matches.Count <= 0)
            {
                return;
            }
            foreach (Match match in matches)
            {
                if (foundNoCache && foundNoStore)
                {
                    return;
                }
                // Only http-equiv=cache-control tags can set the flags. The quoted content form is
                // tried first and the unquoted form only if it fails; a tag with no readable
                // content is not recorded.
                if (Regex.Match(match.Value, PatternMetaTagCacheControlExists, RegexOptions.IgnoreCase).Success)
                {
                    Match matchContent;
                    matchContent = Regex.Match(match.Value, PatternMetaTagContentQuotes, RegexOptions.IgnoreCase);
                    if (matchContent.Success)
                    {
                        foundNoStore = foundNoStore || matchContent.Value.ToLower().Contains(NoStore);
                        foundNoCache = foundNoCache || matchContent.Value.ToLower().Contains(NoCache);
                        // The whole tag text is stored as the value, under the lowercase name
                        // cache-control.
                        cacheInstructions.Add(new CacheInstruction(InstrTypeMetaTag, CacheControl, match.Value));
                    }
                    else
                    {
                        matchContent = Regex.Match(match.Value, PatternMetaTagContentNoQuotes, RegexOptions.IgnoreCase);
                        if (matchContent.Success)
                        {
                            foundNoStore = foundNoStore || matchContent.Value.ToLower().Contains(NoStore);
                            foundNoCache = foundNoCache || matchContent.Value.ToLower().Contains(NoCache);
                            cacheInstructions.Add(new CacheInstruction(InstrTypeMetaTag, CacheControl, match.Value));
                        }
                    }
                }
                var matchPragma = Regex.Match(match.Value, PatternMetaTagPragmaExists, RegexOptions.IgnoreCase);
                if (matchPragma.Success)
                {
                    cacheInstructions.Add(new CacheInstruction(InstrTypeMetaTag, Pragma, matchPragma.Value));
                }
                var matchExpires = Regex.Match(match.Value, PatternMetaTagExpiresExists, RegexOptions.IgnoreCase);
                if (matchExpires.Success)
                {
                    cacheInstructions.Add(new CacheInstruction(InstrTypeMetaTag, Expires, matchExpires.Value));
                }
            }
        }

        private static void PopulateDataProperty(FindingSensors finding, List<CacheInstruction> cacheInstructions)
        {
            // Entries are separated by a comma and a newline, with none after the last, and an
            // empty list gives []. One header Cache-Control: no-store gives
            // [{"type":"Header","name":"Cache-Control","value":"no-store"}].
            var stringBuilder = new StringBuilder("[");
            for (int i = 0; i < cacheInstructions.Count; i++)
            {
                var instruction = cacheInstructions[i];
                stringBuilder.AppendFormat("{{\"type\":\"{0}\",", instruction.InstructionType);
                stringBuilder.AppendFormat("\"name\":\"{0}\",", EscapeForJson(instruction.InstructionName));
                stringBuilder.AppendFormat("\"value\":\"{0}\"}}", EscapeForJson(instruction.Value));
                if (i >= cacheInstructions.Count - 1)
                {
                    continue;
                }
                stringBuilder.AppendLine(",");
            }
            stringBuilder.Append("]");
            finding.Properties.Add(FindingProperties.Data, stringBuilder.ToString());
        }

        private static string EscapeForJson(string rawString)
        {
            return rawString.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ").Replace("\\", "\\\\")
                .Replace("\"", "\\\"").Replace("=", "\\u003d").Replace("<", "\\u003c").Replace(">", "\\u003e");
        }
    }
}
