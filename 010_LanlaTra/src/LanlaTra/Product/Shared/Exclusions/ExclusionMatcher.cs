using NLog;

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Product.Shared.Exclusions;

namespace LanlaTra.Product.Shared.Exclusions
{
    /// <summary>
    /// Encapsulates an UrlExclusion and provides methods to match URLs
    /// against the exclusion's regex pattern.
    /// </summary>
    public partial class UrlExclusionMatcher
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("UrlExclusionMatcher");
        private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(1000);

        public UrlExclusion UrlExclusion { get; }

        private readonly List<Regex> _urlPatterns;

        /// <summary>
        /// Create and initialize a new UrlExclusionMatcher with an UrlExclusion.
        /// </summary>
        /// <param name="exclusion">The UrlExclusion to use in matching.</param>
        public UrlExclusionMatcher(UrlExclusion exclusion)
        {
            UrlExclusion = exclusion;

            _urlPatterns = new List<Regex>();

            // With no Urls the pattern list stays empty, which MatchesUri treats according to the
            // strategy: true under ALL, false under ONLY.
            if (exclusion.Urls == null)
            {
                return;
            }

            // Create individual regex objects and cache them for matching.
            foreach (string urlPattern in exclusion.Urls)
            {
                if (TryCreateRegex(exclusion.Name, urlPattern, out Regex urlRegex))
                {
                    _urlPatterns.Add(urlRegex);
                }
            }
        }

        /// <summary>
        /// Determines whether the provided URL matches one of the Regex
        /// exclusions in Urls based on the MatchStrategy.
        /// </summary>
        /// <param name="uri">The URL to match against.</param>
        /// <returns>True if the URL matches and the URL should be excluded.</returns>
        public bool MatchesUri(string uri)
        {
            // The strategy is checked before any pattern is run, so regex evaluation happens only
            // for ONLY with at least one cached pattern; every other strategy returns here.
            switch (UrlExclusion.MatchStrategy)
            {
                case UrlMatchingStrategy.ALL:
                    {
                        if (_urlPatterns.Count == 0)
                        {
                            return true;
                        }
                    }
                    return false;
                case UrlMatchingStrategy.ONLY:
                    {
                        if (_urlPatterns.Count <= 0)
                        {
                            return false;
                        }
                    }
                    break;
                default:
                    return false;
            }

            // A null or empty URI never matches under ONLY, even when a pattern would accept the
            // empty string.
            if (!string.IsNullOrEmpty(uri))
            {
                foreach (Regex urlRegex in _urlPatterns)
                {
                    try
                    {
                        if (urlRegex.IsMatch(uri))
                        {
                            return true;
                        }
                    }
                    catch (RegexMatchTimeoutException e)
                    {
                        Logger.Warn($"URL exclusion '{UrlExclusion.Name}' evaluation timed out after {e.MatchTimeout.TotalMilliseconds}ms.");
                    }
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Encapsulates and processes QueueExclusions and provides methods to match
    /// queue names and determine whether so it is excluded.
    /// </summary>
    public class QueueExclusionProcessor
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("QueueExclusionProcessor");

        private readonly Dictionary<string, List<QueueExclusionMatcher>> _assessDict = new Dictionary<string, List<QueueExclusionMatcher>>();
        private readonly Dictionary<string, List<QueueExclusionMatcher>> _protectDict = new Dictionary<string, List<QueueExclusionMatcher>>();

        /// <summary>
        /// Create and initialize a new QueueExclusionProcessor with an IList[QueueExclusion].
        /// </summary>
        /// <param name="queueExclusions">The list of QueueExclusions to use in matching and determining exclusions.</param>
        public QueueExclusionProcessor(IList<QueueExclusion> queueExclusions)
        {
            // A null or empty list leaves both maps empty, and every lookup then returns false.
            if (queueExclusions?.Count > 0)
            {
                // The lambda overload defers building this message until trace logging is enabled.
                Logger.Trace(() => $"Initializing {queueExclusions.Count} Queue Exclusion{(queueExclusions.Count > 1 ? "s" : string.Empty)}:");

                foreach (QueueExclusion queueEx in queueExclusions)
                {
                    AddExclusion(queueEx);
                    Logger.Trace($"  {queueEx}");
                }
            }
        }

        /// <summary>
        /// Determines whether the provided queue should be excluded based on a particular
        /// mode and rule id.
        /// </summary>
        /// <param name="mode">The ExclusionMode to evaluate.</param>
        /// <param name="ruleId">The rule id related to the queue.</param>
        /// <param name="queueName">The queue name to evaluate exclusions on.</param>
        /// <param name="exclusionName">The QueueExclusion.Name if a queue was excluded, otherwise null.</param>
        /// <returns>True if the queue should be excluded.</returns>
        public bool IsQueueExclusion(ExclusionMode mode, string ruleId, string queueName, out string exclusionName)
        {
            exclusionName = null;
            // Any mode other than Assess reads the protect map, which holds exclusions whose Modes
            // contain "defend".
            Dictionary<string, List<QueueExclusionMatcher>> exclusionsDict = mode == ExclusionMode.Assess ? _assessDict : _protectDict;

            // This early exit also covers an exclusion with no queue names: it would match any
            // queue, but an empty or null name never reaches it.
            if (exclusionsDict.Count == 0 ||
                string.IsNullOrEmpty(queueName))
            {
                return false;
            }

            // All-rules exclusions are checked before rule-specific ones, so when both match a
            // queue, the reported exclusionName comes from the all-rules entry.
            if (exclusionsDict.TryGetValue("all-rules", out List<QueueExclusionMatcher> matchers))
            {
                foreach (QueueExclusionMatcher matcher in matchers)
                {
                    if (matcher.MatchesQueue(queueName))
                    {
                        exclusionName = matcher.QueueExclusion?.Name;
                        return true;
                    }
                }
            }

            if (exclusionsDict.TryGetValue(ruleId, out matchers))
            {
                foreach (QueueExclusionMatcher matcher in matchers)
                {
                    if (matcher.MatchesQueue(queueName))
                    {
                        exclusionName = matcher.QueueExclusion?.Name;
                        return true;
                    }
                }
            }

            return false;
        }

        private void AddExclusion(QueueExclusion queueEx)
        {
            // Invalid exclusions and those without Modes are dropped silently; only the trace line
            // below records them.
            if (!ExclusionManager.IsValid(queueEx))
            {
                return;
            }

            if (queueEx.Modes == null)
            {
                return;
            }

            // Mode names are compared as exact strings; "defend" fills the protect map.
            bool assessMode = queueEx.Modes.Contains("assess");

            // An exclusion with no rules for a mode applies to all rules in that mode. Example:
            // Modes ["assess"] with AssessmentRules null goes under "all-rules" in the assess map
            // only.
            bool addAllForAssess = assessMode && (queueEx.AssessmentRules == null || queueEx.AssessmentRules.Count == 0);
            bool addAllForDefend = queueEx.Modes.Contains("defend") && (queueEx.Rules == null || queueEx.Rules.Count == 0);

            if (addAllForAssess)
            {
                UpdateExclusionMap(_assessDict, "all-rules", queueEx);
            }
            if (addAllForDefend)
            {
                UpdateExclusionMap(_protectDict, "all-rules", queueEx);
            }

            // Rule lists are added regardless of Modes. Example: Modes ["assess"] with Rules ["x"]
            // still puts an entry under "x" in the protect map.
            if (queueEx.AssessmentRules != null)
            {
                foreach (string ruleId in queueEx.AssessmentRules)
                {
                    UpdateExclusionMap(_assessDict, ruleId, queueEx);
                }
            }
            // Each listed rule gets its own matcher instance, so the same exclusion compiles its
            // patterns once per rule key.
            if (queueEx.Rules != null)
            {
                foreach (string ruleId in queueEx.Rules)
                {
                    UpdateExclusionMap(_protectDict, ruleId, queueEx);
                }
            }
        }

        private static void UpdateExclusionMap(Dictionary<string, List<QueueExclusionMatcher>> map, string ruleId, QueueExclusion exclusion)
        {
            // The key is created even when exclusion is null, which leaves an empty list; the map
            // Count and ContainsKey checks then see that key as present.
            if (!map.ContainsKey(ruleId))
            {
                map[ruleId] = new List<QueueExclusionMatcher>();
            }

            if (exclusion != null)
            {
                map[ruleId].Add(new QueueExclusionMatcher(exclusion));
            }
        }
    }

    /// <summary>
    /// Encapsulates and processes UrlExclusions and provides methods to match URLs
    /// and determine whether they are excluded.
    /// </summary>
    public class UrlExclusionProcessor
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("UrlExclusionProcessor");

        private readonly Dictionary<string, List<UrlExclusionMatcher>> _assessDict = new Dictionary<string, List<UrlExclusionMatcher>>();
        private readonly Dictionary<string, List<UrlExclusionMatcher>> _protectDict = new Dictionary<string, List<UrlExclusionMatcher>>();

        /// <summary>
        /// Create and initialize a new UrlExclusionProcessor with an IList[UrlExclusion].
        /// </summary>
        /// <param name="urlExclusions">The list of UrlExclusions to use in matching and determining exclusions.</param>
        public UrlExclusionProcessor(IList<UrlExclusion> urlExclusions)
        {
            // A null or empty list leaves both maps empty, and every lookup then returns false.
            if (urlExclusions?.Count > 0)
            {
                Logger.Trace(() => $"Initializing {urlExclusions.Count} Url Exclusion{(urlExclusions.Count > 1 ? "s" : string.Empty)}:");

                foreach (UrlExclusion urlEx in urlExclusions)
                {
                    AddExclusion(urlEx);
                    Logger.Trace($"  {urlEx}");
                }
            }
        }

        /// <summary>
        /// Determines whether there is at least one exclusions for all rules based on the ExclusionMode provided.
        /// </summary>
        /// <param name="mode">The ExclusionMode to evaluate.</param>
        /// <returns>True if there is at least one exclusion for all rules.</returns>
        public bool HasExclusionsForAllRules(ExclusionMode mode)
        {
            // The "all-rules" key exists only when some valid exclusion listed the mode with no
            // rules for it.
            Dictionary<string, List<UrlExclusionMatcher>> exclusionsDict = mode == ExclusionMode.Protect ? _protectDict : _assessDict;

            return exclusionsDict.ContainsKey("all-rules");
        }

        /// <summary>
        /// Determines whether the provided URI should be excluded based on a particular
        /// mode and rule id.
        /// </summary>
        /// <param name="mode">The ExclusionMode to evaluate.</param>
        /// <param name="ruleId">The rule id related to the uri.</param>
        /// <param name="uri">The URI to evaluate exclusions on.</param>
        /// <param name="exclusionName">The UrlExclusion.Name if a url was excluded, otherwise null.</param>
        /// <returns>True if the url should be excluded.</returns>
        public bool IsExcludedByUrl(ExclusionMode mode, string ruleId, string uri, out string exclusionName)
        {
            exclusionName = null;
            // Any mode other than Protect reads the assess map.
            Dictionary<string, List<UrlExclusionMatcher>> exclusionsDict = mode == ExclusionMode.Protect ? _protectDict : _assessDict;

            if (exclusionsDict.Count == 0 ||
                string.IsNullOrEmpty(uri))
            {
                return false;
            }

            // All-rules exclusions are checked first, so they win over rule-specific ones when
            // both match.
            if (exclusionsDict.TryGetValue("all-rules", out List<UrlExclusionMatcher> matchers))
            {
                foreach (UrlExclusionMatcher matcher in matchers)
                {
                    if (matcher.MatchesUri(uri))
                    {
                        exclusionName = matcher.UrlExclusion.Name;
                        return true;
                    }
                }
            }

            // A null or empty ruleId only gets the all-rules check above.
            if (ruleId != null &&
                !string.IsNullOrEmpty(ruleId) &&
                exclusionsDict.TryGetValue(ruleId, out matchers))
            {
                foreach (UrlExclusionMatcher matcher in matchers)
                {
                    if (matcher.MatchesUri(uri))
                    {
                        exclusionName = matcher.UrlExclusion.Name;
                        return true;
                    }
                }
            }

            return false;
        }

        private void AddExclusion(UrlExclusion urlEx)
        {
            if (!ExclusionManager.IsValid(urlEx))
            {
                return;
            }

            if (urlEx.Modes == null)
            {
                return;
            }

            // Mode names are compared as exact strings; "defend" fills the protect map.
            bool assessMode = urlEx.Modes.Contains("assess");

            // An exclusion with no rules for a mode applies to all rules in that mode. Example:
            // Modes ["defend"] with Rules empty goes under "all-rules" in the protect map.
            bool addAllForAssess = assessMode && (urlEx.AssessmentRules == null || urlEx.AssessmentRules.Count == 0);
            bool addAllForDefend = urlEx.Modes.Contains("defend") && (urlEx.Rules == null || urlEx.Rules.Count == 0);

            if (addAllForAssess)
            {
                UpdateExclusionMap(_assessDict, "all-rules", urlEx);
            }
            if (addAllForDefend)
            {
                UpdateExclusionMap(_protectDict, "all-rules", urlEx);
            }

            // Rule lists are added regardless of Modes, so AssessmentRules populate the assess map
            // even when Modes lacks "assess".
            if (urlEx.AssessmentRules != null)
            {
                foreach (string ruleId in urlEx.AssessmentRules)
                {
                    UpdateExclusionMap(_assessDict, ruleId, urlEx);
                }
            }
            if (urlEx.Rules != null)
            {
                foreach (string ruleId in urlEx.Rules)
                {
                    UpdateExclusionMap(_protectDict, ruleId, urlEx);
                }
            }
        }

        private static void UpdateExclusionMap(Dictionary<string, List<UrlExclusionMatcher>> map, string ruleId, UrlExclusion exclusion)
        {
            // The key is created even when exclusion is null, so HasExclusionsForAllRules can
            // report true for an empty list.
            if (!map.ContainsKey(ruleId))
            {
                map[ruleId] = new List<UrlExclusionMatcher>();
            }

            if (exclusion != null)
            {
                map[ruleId].Add(new UrlExclusionMatcher(exclusion));
            }
        }
    }

    /// <summary>
    /// Encapsulates a QueueExclusion and provides methods to match queue names
    /// against the exclusion's regex pattern.
    /// </summary>
    public partial class QueueExclusionMatcher
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("QueueExclusionMatcher");
        private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(1000);

        public QueueExclusion QueueExclusion { get; }

        private readonly List<Regex> _queuePatterns;

        /// <summary>
        /// Create and initialize a new QueueExclusionMatcher with a QueueExclusion.
        /// </summary>
        /// <param name="exclusion">The QueueExclusion to use in matching.</param>
        public QueueExclusionMatcher(QueueExclusion exclusion)
        {
            QueueExclusion = exclusion;

            _queuePatterns = new List<Regex>();

            if (exclusion.QueueNames == null)
            {
                return;
            }

            // Create individual regex objects and cache them for matching.
            foreach (string queuePattern in exclusion.QueueNames)
            {
                if (TryCreateRegex(exclusion.Name, queuePattern, out Regex queueRegex))
                {
                    _queuePatterns.Add(queueRegex);
                }
            }
        }

        /// <summary>
        /// Determines whether the provided queue matches one of the Regex
        /// queue name exclusions in QueueNames.
        /// </summary>
        /// <param name="queue">The queue name to match against.</param>
        /// <returns>True if the queue name matches and the queue should be excluded.</returns>
        public bool MatchesQueue(string queue)
        {
            // An exclusion with no usable patterns (QueueNames null, empty, or every pattern
            // rejected by TryCreateRegex) matches every queue name.
            if (_queuePatterns.Count == 0)
            {
                return true;
            }

            if (_queuePatterns.Count > 0 &&
                !string.IsNullOrEmpty(queue))
            {
                foreach (Regex queueRegex in _queuePatterns)
                {
                    try
                    {
                        if (queueRegex.IsMatch(queue))
                        {
                            return true;
                        }
                    }
                    catch (RegexMatchTimeoutException e)
                    {
                        Logger.Warn($"Queue exclusion '{QueueExclusion.Name}' evaluation timed out after {e.MatchTimeout.TotalMilliseconds}ms.");
                    }
                }
            }

            return false;
        }
    }
}
