/*
 * Decides whether a call matches a trigger rule by checking, in order, the receiver's exact type,
 * the receiver object, the return value and the parameters, and stops at the first check that
 * fails. Tracked objects are looked up in the assess context's TraceMap, and each trace found is
 * added to the caller's TrackingContext; parameter traces are recorded with their zero-based
 * index. Tag checks read the tag ranges of a trace's TopEvent, optionally narrowed to a substring
 * or to the part before a query string. They succeed when some range boundary carries all required
 * tags and no disallowed ones. Good-value regexes let known values veto a match.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Util;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using NLog;

namespace LanlaTra.Assess.DataFlow.Trigger
{
    public class DefaultTriggerEvaluator : ITriggerEvaluator
    {
        private readonly IAssessContext assessContext;

        public DefaultTriggerEvaluator(IAssessContext assessContext)
        {
            this.assessContext = assessContext;
        }

        public bool IsSatisfied(TriggerRule rule, ref DataFlowContext context, TrackingContext tracking)
        {
            // The type-name check is skipped when there is no receiver. It compares FullName
            // exactly, so a subclass of the named class does not match.
            if (!string.IsNullOrEmpty(rule.InstanceOfClassName))
            {
                if (context.ThisObject != null)
                {
                    var type = context.ThisObject.GetType();

                    if (rule.InstanceOfClassName != type.FullName)
                    {
                        return false;
                    }
                }
            }

            if (!Matches(rule, context.ThisObject, ref tracking))
            {
                return false;
            }

            if (!this.Matches(rule, context.ReturnObject))
            {
                return false;
            }

            return Matches(rule, context.ParamArray, ref tracking);
        }

        private bool Matches(TriggerRule rule, object returnObject)
        {
            // True when no good-value regex is configured; otherwise the return value matches only
            // if its string form does not match that regex.
            return rule.ReturnObject?.GoodValueRegex == null
                || !rule.ReturnObject.GoodValueRegex.IsMatch(AsString(returnObject));
        }

        /// <summary>
        /// Returns the object's ToString result, or an empty string when ToString throws, which
        /// includes the case of a null object.
        /// </summary>
        private static string AsString(object obj)
        {
            string asString = string.Empty;
            try
            {
                asString = obj.ToString();
            }
            catch (Exception)
            {
            }

            return asString;
        }

        /// <summary>
        /// A rule without a ThisObject pattern accepts any receiver. With one, a null receiver
        /// fails, and a receiver that must be tracked but has no TraceMap entry fails without a tag
        /// check. An untracked receiver passes null ranges on, so it then matches only when the
        /// pattern lists no required or disallowed tags.
        /// </summary>
        private bool Matches(TriggerRule rule, object thisObject, ref TrackingContext tracking)
        {
            var matchesThisObject = true;
            if (rule.ThisObject != null)
            {
                if (thisObject == null)
                {
                    return false;
                }

                AssessTrace trace = null;

                if (rule.ThisObject.RequiresTracked)
                {
                    if (this.assessContext.TraceMap.TryGetValue(thisObject, out trace))
                    {
                        tracking.AddTraceForThis(trace);
                    }
                    else
                    {
                        matchesThisObject = false;
                    }
                }

                if (matchesThisObject)
                {
                    matchesThisObject = MatchesTagPattern(
                        rule.ThisObject,
                        trace?.TopEvent?.TagRanges
                    );
                }
            }

            return matchesThisObject;
        }

        private bool Matches(TriggerRule rule, object[] paramArray, ref TrackingContext tracking)
        {
            // Without parameter patterns the parameters impose no condition; with patterns, a null
            // argument array cannot satisfy them.
            if (rule.Parameters == null)
            {
                return true;
            }

            if (paramArray == null)
            {
                return false;
            }

            if (rule.Connector == ParameterConnector.And)
            {
                return this.AndMatches(rule, paramArray, ref tracking);
            }

            return this.OrMatches(rule, paramArray, ref tracking);
        }

        /// <summary>
        /// Evaluates all conditions from this rule must evaluate to true
        /// </summary>
        /// <param name="rule">Rule we are under consideration</param>
        /// <param name="paramArray">The parameters</param>
        private bool AndMatches(TriggerRule rule, object[] paramArray, ref TrackingContext tracking)
        {
            // Assume true, if we find any non-matching conditions return false
            for (var i = 0; i < rule.Parameters.Length; i++)
            {
                // If Parameters are non-matching return false
                if (!this.MatchesParameter(rule, paramArray, rule.Parameters[i], ref tracking))
                {
                    // Stops at the first failing pattern, so parameters after it are never looked
                    // up or recorded in tracking.
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Evaluates with a logical "or" all conditions from this rule. Any true condition
        /// will succeed
        /// </summary>
        /// <param name="rule">Rule we are under consideration</param>
        /// <param name="paramArray">The parameters</param>
        private bool OrMatches(TriggerRule rule, object[] paramArray, ref TrackingContext tracking)
        {
            // Assume false, if we find any that match return true
            for (var i = 0; i < rule.Parameters.Length; i++)
            {
                // Stops at the first matching pattern. Traces recorded by earlier patterns stay in
                // tracking even though those patterns failed a later check.
                if (this.MatchesParameter(rule, paramArray, rule.Parameters[i], ref tracking))
                {
                    return true;
                }
            }

            return false;
        }

        private bool MatchesParameter(TriggerRule rule, object[] paramArray, ObjectPattern parameterPattern, ref TrackingContext tracking)
        {
            int parameterIndex;

            // ParameterIndex is one-based: an index of 1 reads paramArray[0], and the zero-based
            // value is what gets recorded with the trace.
            parameterIndex = parameterPattern.ParameterIndex - 1;
            var parameter = paramArray[parameterIndex];

            return this.MatchesTagPattern(rule, paramArray, parameterPattern, parameter, parameterIndex, ref tracking);
        }

        private bool MatchesTagPattern(
            TriggerRule rule,
            object[] paramArray,
            ObjectPattern parameterPattern,
            object parameter,
            int? parameterIndex,
            ref TrackingContext tracking)
        {
            // A null argument never matches, even for a pattern that requires no tags.
            if (parameter == null)
            {
                return false;
            }

            bool parameterMatches = true;

            AssessTrace trace = null;

            if (parameterPattern.RequiresTracked)
            {
                // If this parameter does not have tracking info return false.
                if (this.assessContext.TraceMap.TryGetValue(parameter, out trace))
                {
                    tracking.AddTraceForParameter(trace, (int)parameterIndex);
                }
                else
                {
                    parameterMatches = false;
                }
            }

            if (parameterMatches)
            {
                // Runs only if the tracking check did not fail. When the pattern does not require
                // tracking, trace is still null here, so MatchesStartPattern returns false.
                if (parameterPattern.StartsWithTaint)
                {
                    parameterMatches = MatchesStartPattern(parameterPattern, parameter, trace);
                }
            }

            if (parameterMatches)
            {
                // If the parameter matches a known good value return false
                if (parameterPattern.GoodValueRegex != null && parameterPattern.GoodValueRegex.IsMatch(AsString(parameter)))
                {
                    return false;
                }
            }

            if (!parameterMatches)
            {
                return false;
            }

            // tagRanges stays null when there is no trace or the trace has no TopEvent, so only
            // patterns without required or disallowed tags can still match.
            TagRanges tagRanges = null;
            if (trace?.TopEvent != null)
            {
                // The substring case takes precedence over the query-string case. With at least
                // three arguments, slots 1 and 2 are unboxed as an int start and length, which
                // throws InvalidCastException if they hold anything else. The top event's ranges
                // are then narrowed to that span with Subset.
                if (rule.PerformPreMatchSubstring && paramArray.Length >= 3)
                {
                    int index = (int)paramArray[1];
                    int length = (int)paramArray[2];

                    tagRanges = new TagRanges();
                    tagRanges.Subset(trace.TopEvent.TagRanges, index, length);
                }
                else if (parameterPattern.RequiresTaintBeforeQs)
                {
                    // A null result means no tag lies before the query, and that rejects the
                    // parameter outright.
                    tagRanges = GetRangesBeforeQs(parameter, trace);
                    if (tagRanges == null)
                    {
                        return false;
                    }
                }
                else
                {
                    tagRanges = trace.TopEvent.TagRanges;
                }
            }

            return MatchesTagPattern(parameterPattern, tagRanges);
        }

        /// <summary>
        /// Uses the first '?' as the end of the path or, when there is none, the first '#'. For
        /// "/a/b?x=1" the split index is 4, so the ranges are cut to start 0 and length 4, covering
        /// "/a/b". When neither character occurs, or it sits at index 0, the full ranges come back
        /// unchanged. When the cut part carries no tags, the method returns null.
        /// </summary>
        private static TagRanges GetRangesBeforeQs(object fullParameter, AssessTrace trace)
        {
            var fullString = AsString(fullParameter);
            int queryStartIndex = fullString.IndexOf('?');
            if (queryStartIndex == -1)
            {
                queryStartIndex = fullString.IndexOf('#');
            }

            if (queryStartIndex <= 0)
            {
                return trace.TopEvent.TagRanges;
            }

            int start = 0;
            int length = queryStartIndex;

            var tagRanges = new TagRanges();
            tagRanges.Subset(trace.TopEvent.TagRanges, start, length);

            if (tagRanges.HasTags())
            {
                return tagRanges;
            }

            return null;
        }

        private static bool MatchesStartPattern(ObjectPattern parameterPattern, object parameter, AssessTrace trace)
        {
            // Without a top event there are no tags to inspect, so the value cannot count as
            // starting with taint.
            if (trace?.TopEvent == null)
            {
                return false;
            }

            // With an UnsafeStart regex, a successful match checks the tags at the boundary whose
            // offset equals the match length; a 7-character match checks boundary 7. An UNTRUSTED
            // tag there is enough to succeed.
            if (parameterPattern.UnsafeStart != null)
            {
                string value = AsString(parameter);
                var match = parameterPattern.UnsafeStart.Match(value);
                if (match.Success)
                {
                    // The value starts with taint if the unsafe prefix is followed by untrusted data
                    var tagsAtEnd = trace.TopEvent.TagRanges.GetTagsAtBoundary(match.Length);
                    if (tagsAtEnd != null && tagsAtEnd.Contains("UNTRUSTED"))
                    {
                        return true;
                    }
                }
            }

            // Check if we are tainted from tags, this handles the case where we didn't explicitly safe patterns.
            var tagsAtStart = trace.TopEvent.TagRanges.GetTagsAtBoundary(0);

            // Reached when there is no UnsafeStart regex, when it did not match, or when the
            // boundary after the match lacked UNTRUSTED. The value then qualifies only if
            // UNTRUSTED is present at offset 0.
            if (tagsAtStart == null || !tagsAtStart.Contains("UNTRUSTED"))
            {
                return false;
            }

            return true;
        }

        private static bool MatchesTagPattern(ObjectPattern pattern, TagRanges tagRanges)
        {
            // A pattern with no required and no disallowed tags accepts anything, even null
            // ranges.
            if (pattern.RequiredTags.Length == 0 && pattern.DisallowedTags.Length == 0)
            {
                return true;
            }

            if (tagRanges == null)
            {
                return false;
            }

            var boundaries = tagRanges.GetRangeBoundaries();
            var index = 0;
            // Boundaries are scanned in order, and boundaries without tags are skipped. The first
            // one whose tags include every required tag, with RequiresTracked passed through, and
            // none of the disallowed ones yields a match.
            while (index < boundaries.Count)
            {
                var tags = tagRanges.GetTagsAtBoundary(boundaries.ElementAt(index));
                if (tags != null)
                {
                    if (pattern.MatchesAllRequiredTags(tags, pattern.RequiresTracked))
                    {
                        if (!pattern.MatchesAnyDisallowedTags(tags))
                        {
                            return true;
                        }
                    }
                }

                index++;
            }

            return false;
        }
    }
}
