/*
 * Decides whether one method call matches a trigger rule by checking the receiver, then the return
 * value, then the parameters, stopping at the first check that fails. The receiver and parameter
 * checks can look the object up in the current thread's trace map through the key adapter. When a
 * trace is found, they record it on the tracking context and test the tag ranges of its top event
 * against the pattern's required and disallowed tags. Parameter patterns are combined with AND or
 * OR according to the rule's connector. An overridable hook can expand each parameter into several
 * candidates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Policy.Dataflow;
using ObjectPattern = LanlaTra.Instrumentation.Policy.Dataflow.ObjectPattern;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using SourceRule = LanlaTra.Instrumentation.Policy.Dataflow.SourceRule;
using TriggerRule = LanlaTra.Instrumentation.Policy.Dataflow.TriggerRule;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using PatternConnector = LanlaTra.Instrumentation.Policy.Dataflow.PatternConnector;

namespace LanlaTra.Product.Assess.Dataflow.Trigger
{
    /// <summary>
    /// Default evaluator for a trigger.
    /// This determines if a given method invocation (method variables + context) satisfy a specific trigger.
    /// </summary>
    public class DefaultTriggerEvaluator : ITriggerEvaluator
    {
        /// <summary>
        /// Thread data supplies the trace map used for tracked lookups. The object filter is a
        /// final gate on the receiver, and the key adapter turns receivers and parameters into
        /// trace map keys.
        /// </summary>
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IEvaluatorObjectFilter _objectFilter;
        private readonly IEvaluatorTraceMapKeyAdapter _traceMapKeyAdapter;

        public DefaultTriggerEvaluator(IThreadDataContainer threadDataContainer, IEvaluatorObjectFilter objectFilter, IEvaluatorTraceMapKeyAdapter traceMapKeyAdapter)
        {
            _threadDataContainer = threadDataContainer;
            _objectFilter = objectFilter;
            _traceMapKeyAdapter = traceMapKeyAdapter;
        }

        /// <summary>
        /// Determines if a trigger is satisfied for a given context instance.
        /// </summary>
        /// <param name="rule">Trigger rule.</param>
        /// <param name="context">Dataflow Context.</param>
        /// <param name="tracking">Tracking context.</param>
        /// <returns>True if the trigger is satisfied, otherwise false.</returns>
        public virtual bool IsSatisfied(TriggerRule rule, ref DataflowContext context, TrackingContext tracking)
        {
            // Because of short-circuiting, a receiver trace is added to tracking before any
            // parameter is looked at. If the receiver check fails, no parameter traces are
            // recorded.
            return EvaluateThisObjectPattern(rule, context.ThisObject, ref tracking)
                && EvaluateReturnObjectPattern(rule, context.ReturnObject)
                && EvaluateParameters(rule, context.ParamArray, ref tracking);
        }

        private bool EvaluateReturnObjectPattern(TriggerRule rule, object retObject)
        {
            // The check passes when there is no return pattern or no good-value regex. Otherwise
            // it passes only when the return value's string does not match the regex; for example,
            // a digits-only regex with a return value of 42 makes the trigger fail.
            return rule.ReturnObject?.GoodValueRegex == null || !rule.ReturnObject.GoodValueRegex.IsMatch(GetObjectAsString(retObject));
        }

        private static string GetObjectAsString(object obj)
        {
            string objectString = null;

            try
            {
                // If ToString throws, the exception is swallowed. A null or throwing object
                // therefore becomes an empty string, so callers always get a string to run the
                // regex against.
                objectString = obj?.ToString();
            }
            catch (Exception)
            {
            }

            return objectString ?? string.Empty;
        }

        private bool EvaluateThisObjectPattern(TriggerRule rule, object thisObject, ref TrackingContext tracking)
        {
            var returnValue = true;

            if (rule.ThisObject != null)
            {
                // When the rule has a receiver pattern, a null receiver (such as a static call)
                // can never satisfy it.
                if (thisObject == null)
                {
                    return false;
                }
                else
                {
                    AssessTrace previousTrace = null;

                    if (rule.ThisObject.RequiresTracked)
                    {
                        // The lookup succeeds only if the adapter returns a non-null key, the
                        // thread has an assess context with a trace map, and that key is present
                        // in the map.
                        if (_traceMapKeyAdapter.AdaptThis(thisObject) is { } tagMapKey &&
                            _threadDataContainer.ThreadData.AssessContext?.TraceMap is { } traceMap &&
                            traceMap.TryGetValue(tagMapKey, out previousTrace))
                        {
                            tracking.AddTraceForThis(previousTrace);
                        }
                        else
                        {
                            returnValue = false;
                        }
                    }

                    if (returnValue)
                    {
                        // If tracking is not required, previousTrace stays null and the tag check
                        // receives null ranges. It then passes only when the pattern lists no
                        // required or disallowed tags.
                        returnValue = EvaluateTagRangeRequirements(rule.ThisObject, previousTrace?.TopEvent.TagRanges);
                    }
                }
            }

            if (returnValue)
            {
                // The object filter runs even when the rule has no receiver pattern, and it can
                // receive a null receiver.
                returnValue = _objectFilter.IsSatisfied(thisObject);
            }

            return returnValue;
        }

        private bool EvaluateParameters(TriggerRule rule, object[] paramArray, ref TrackingContext tracking)
        {
            // A rule with no parameter patterns passes. A rule that has patterns fails when the
            // call has no parameter array.
            if (rule.Parameters == null)
                return true;
            if (paramArray == null)
                return false;

            // Any connector value other than AND is handled as OR.
            if (rule.Connector == PatternConnector.AndConnector)
            {
                return EvaluateParametersWithAndConnector(rule, paramArray, ref tracking);
            }
            else
            {
                return EvaluateParametersWithOrConnector(rule, paramArray, ref tracking);
            }
        }

        private bool EvaluateParametersWithAndConnector(TriggerRule rule, object[] paramArray, ref TrackingContext tracking)
        {
            for (var i = 0; i < rule.Parameters.Length; i++)
            {
                if (!IsParameterSatisfied(rule, paramArray, rule.Parameters[i], ref tracking))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// With zero patterns the OR loop returns false, whereas the AND loop returns true.
        /// </summary>
        private bool EvaluateParametersWithOrConnector(TriggerRule rule, object[] paramArray, ref TrackingContext tracking)
        {
            for (var i = 0; i < rule.Parameters.Length; i++)
            {
                if (IsParameterSatisfied(rule, paramArray, rule.Parameters[i], ref tracking))
                    return true;
            }

            return false;
        }

        private bool IsParameterSatisfied(TriggerRule rule, IReadOnlyList<object> paramArray, ObjectPattern pattern, ref TrackingContext tracking)
        {
            // ParameterIndex is 1-based, so pattern index 1 reads paramArray[0]. It must lie
            // between 1 and the number of arguments.
            var rawIndex = pattern.ParameterIndex - 1;
            var parameter = paramArray[rawIndex];
            // The pattern is satisfied if any exploded candidate satisfies it. By default the only
            // candidate is the parameter itself.
            foreach (var p in ExplodeParameter(parameter))
            {
                if (IsParameterSatisfied(rule, rawIndex, p, paramArray, pattern, ref tracking))
                {
                    return true;
                }
            }

            return false;
        }

        private bool IsParameterSatisfied(TriggerRule rule, int adjustedIndex, object param, IReadOnlyList<object> paramArray, ObjectPattern pattern, ref TrackingContext tracking)
        {
            if (param == null)
            {
                return false;
            }

            var returnValue = true;
            AssessTrace previousTrace = null;

            if (pattern.RequiresTracked)
            {
                // The adapter is given the zero-based index, the same one recorded on the tracking
                // context.
                if (_traceMapKeyAdapter.AdaptParameter(adjustedIndex, param) is { } tagMapKey &&
                    _threadDataContainer.ThreadData.AssessContext?.TraceMap is { } traceMap &&
                    traceMap.TryGetValue(tagMapKey, out previousTrace))
                {
                    tracking.AddTraceForParameter(previousTrace, adjustedIndex);
                }
                else
                {
                    returnValue = false;
                }
            }

            if (returnValue && pattern.StartsWithTaint)
            {
                // This check sees previousTrace only if tracking was required and succeeded.
                // Without a trace, DoesValueStartWithTaint returns false and the parameter fails.
                returnValue = DoesValueStartWithTaint(pattern, param, previousTrace);
            }

            if (returnValue && pattern.GoodValueRegex != null)
            {
                returnValue = !pattern.GoodValueRegex.IsMatch(GetObjectAsString(param));
            }

            if (returnValue)
            {
                TagRanges relevantTags = null;

                if (previousTrace != null)
                {
                    // Arguments 1 and 2 are read as start and end, and only the tag ranges that
                    // Subset keeps for that span are checked. If either argument is not an int,
                    // the parameter fails outright. This applies whichever parameter the pattern
                    // targets.
                    if (rule.PerformPreMatchSubstring && paramArray.Count >= 3)
                    {
                        if (paramArray[1] is int start &&
                            paramArray[2] is int end)
                        {
                            relevantTags = new TagRanges();
                            relevantTags.Subset(previousTrace.TopEvent.TagRanges, start, end);
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else if (pattern.RequiresTaintBeforeQs)
                    {
                        // Only taint before the query or fragment separator counts. A null result
                        // means nothing tagged lies in that prefix, so the parameter fails.
                        relevantTags = GetTagRangesForRequiresTaintBeforeQs(param, previousTrace);

                        if (relevantTags == null)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        relevantTags = previousTrace.TopEvent.TagRanges;
                    }
                }

                // Without a trace, relevantTags is null, so only patterns with no tag requirements
                // can pass.
                returnValue = EvaluateTagRangeRequirements(pattern, relevantTags);
            }

            return returnValue;
        }

        /// <summary>
        /// Derived evaluators can override this to yield several candidates from one argument; a
        /// match on any single candidate is enough.
        /// </summary>
        protected virtual IEnumerable<object> ExplodeParameter(object param)
        {
            yield return param;
        }

        private static TagRanges GetTagRangesForRequiresTaintBeforeQs(object param, AssessTrace previousTrace)
        {
            var paramString = GetObjectAsString(param);
            var queryStart = paramString.IndexOf('?');

            if (queryStart == -1)
            {
                queryStart = paramString.IndexOf('#');
            }

            if (queryStart > 0)
            {
                var restrictedRanges = new TagRanges();
                restrictedRanges.Subset(previousTrace.TopEvent.TagRanges, 0, queryStart);

                if (restrictedRanges.HasTags())
                {
                    return restrictedRanges;
                }

                return null;
            }

            return previousTrace.TopEvent.TagRanges;
        }

        private static bool DoesValueStartWithTaint(ObjectPattern pattern, object param, AssessTrace previousTrace)
        {
            var myTaint = false;

            if (previousTrace != null)
            {
                var myPreviousEvent = previousTrace.TopEvent;
                var valueStr = GetObjectAsString(param);

                foreach (var protocol in new[] { "http://", "https://" })
                {
                    if (valueStr.StartsWith(protocol, StringComparison.OrdinalIgnoreCase))
                    {
                        var tags = myPreviousEvent.TagRanges?.GetTagsAtBoundary(protocol.Length);

                        if (tags != null)
                        {
                            if (tags.Contains(EventTag.Untrusted))
                            {
                                return true;
                            }
                            else if (tags.Contains(EventTag.PrefixedSafeRedirect))
                            {
                                return false;
                            }
                        }
                    }
                }

                // At position 0 the value counts as tainted only when Untrusted is present and
                // PrefixedSafeRedirect is absent. Missing tags yield false.
                var startTags = myPreviousEvent.TagRanges?.GetTagsAtBoundary(0);

                if (startTags == null)
                {
                    return false;
                }

                if (!startTags.Contains(EventTag.Untrusted))
                {
                    myTaint = false;
                }
                else if (startTags.Contains(EventTag.PrefixedSafeRedirect))
                {
                    myTaint = false;
                }
                else
                {
                    myTaint = true;
                }
            }

            return myTaint;
        }

        private static bool EvaluateTagRangeRequirements(ObjectPattern pattern, TagRanges tagRanges)
        {
            // A pattern with no required or disallowed tags always passes. Otherwise the pattern
            // needs at least one range boundary whose tags include every required tag and no
            // disallowed tag. Null ranges fail.
            if (pattern.RequiredTags.Length > 0 || pattern.DisallowedTags.Length > 0)
            {
                if (tagRanges != null)
                {
                    var boundaries = tagRanges.GetRangeBoundaries();

                    for (var i = 0; i < boundaries.Count; i++)
                    {
                        var tags = tagRanges.GetTagsAtBoundary(boundaries[i]);

                        if (tags != null &&
                            pattern.MatchesAllRequiredTags(tags, pattern.RequiresTracked) &&
                            !pattern.MatchesAnyDisallowedTags(tags))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            return true;
        }

    }
}
