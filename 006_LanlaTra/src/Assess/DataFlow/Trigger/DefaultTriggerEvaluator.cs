/*
 * Decides whether a dataflow trigger rule matches one captured method call. IsSatisfied first
 * compares the receiver's exact runtime type name when the rule names a class, then requires the
 * receiver pattern, the return-value pattern and the parameter patterns to hold, in that order and
 * with short-circuiting. Tracked objects are looked up in the assess context's TraceMap, and every
 * trace found is recorded in the TrackingContext passed in; ComposableTriggerAction later reads
 * those traces to build the event and vulnerability. Tag rules are checked against the tag ranges
 * of each trace's top event.
 */
using System;
using System.Runtime.CompilerServices;
using LanlaTra.Sensors.Model;
using LanlaTra.Sensors.DataFlow;
using DFSensors = DalteNo.Policy.Dataflow;
using TrackingContext = LanlaTra.Assess.DataFlow.Tracking.TrackingContext;
using Logging = DalteNo.Logs.Logging;
using System.Text.RegularExpressions;
using LanlaTra.Model.Trace;
using TelrarioUtilities = DalteNo.Utilities;

namespace LanlaTra.Assess.DataFlow.Trigger
{
    public class DefaultTriggerEvaluator : ITriggerEvaluator
    {
        private readonly IAssessContext _assessContext;

        public DefaultTriggerEvaluator(
            IAssessContext assessContext)
        {
            _assessContext = assessContext;
        }
        public bool IsSatisfied(
            DFSensors.TriggerRule rule,
            ref DataFlowContext context,
            TrackingContext tracking)
        {
            // The type check compares FullName exactly, so a subclass of the named class fails.
            // When ThisObject is null the check is skipped rather than failing.
            if (!string.IsNullOrEmpty(rule.InstanceOfClassName))
            {
                if (context.ThisObject != null)
                {
                    System.Type objectType = context.ThisObject.GetType();

                    if (rule.InstanceOfClassName != objectType.FullName)
                    {
                        return false;
                    }
                }
            }

            // Because && short-circuits, parameter traces are added only if the receiver and
            // return checks pass. A receiver trace may already have been recorded when a later
            // check fails.
            return
                EvaluateThisObjectPattern(rule, context.ThisObject, ref tracking) &&
                EvaluateReturnObjectPattern(rule, context.ReturnObject) &&
                EvaluateParameters(rule, context.ParamArray, ref tracking);
        }

        private bool EvaluateReturnObjectPattern(
            DFSensors.TriggerRule rule,
            object retObject)
        {
            // With no good-value regex, any return value passes. Otherwise a match marks the value
            // as good, and the rule fails.
            if (rule.ReturnObject?.GoodValueRegex is null)
            {
                return true;
            }

            return !rule.ReturnObject.GoodValueRegex.IsMatch(GetObjectAsString(retObject));
        }

        /// <summary>
        /// A null object also lands in the catch, because calling ToString on null throws
        /// NullReferenceException. So null, and any object whose ToString throws, is treated as an
        /// empty string.
        /// </summary>
        private static string GetObjectAsString(object obj)
        {
            var returnValue = string.Empty;
            try
            {
                returnValue = obj.ToString();
            }
#pragma warning disable ERP022 // Unobserved exception in generic exception handler
            catch (Exception)
#pragma warning restore ERP022 // Unobserved exception in generic exception handler
            {
                // We ignore errors when attempting to get the ToString() rep of an object.
            }
            return returnValue;
        }

        /// <summary>
        /// With no ThisObject pattern the receiver always passes, and a null receiver fails any
        /// pattern. When RequiresTracked is false, trace stays null, so the tag check only passes
        /// if the pattern has no required or disallowed tags.
        /// </summary>
        private bool EvaluateThisObjectPattern(
            DFSensors.TriggerRule rule,
            object thisObject,
            ref TrackingContext tracking)
        {
            bool satisfied = true;

            if (rule.ThisObject is object)
            {
                if (thisObject == null)
                {
                    return false;
                }

                AssessTrace trace = null;

                if (rule.ThisObject.RequiresTracked)
                {
                    if (_assessContext.TraceMap.TryGetValue(thisObject, out trace))
                    {
                        tracking.AddTraceForThis(trace);
                    }
                    else
                    {
                        satisfied = false;
                    }
                }

                if (satisfied)
                {
                    satisfied = EvaluateTagRangeRequirements(rule.ThisObject, trace?.TopEvent?.TagRanges);
                }
            }

            return satisfied;
        }

        private bool EvaluateParameters(
            DFSensors.TriggerRule rule,
            object[] paramArray,
            ref TrackingContext tracking)
        {
            // No parameter patterns means the check passes. Patterns combined with a null argument
            // array fail. Any connector other than AND is treated as OR.
            if (rule.Parameters is object)
            {
                if (paramArray == null)
                {
                    return false;
                }

                if (rule.Connector == DFSensors.PatternConnector.AND)
                {
                    return EvaluateParametersWithAndConnector(rule, paramArray, ref tracking);
                }
                else
                {
                    return EvaluateParametersWithOrConnector(rule, paramArray, ref tracking);
                }
            }

            return true;
        }

        /// <summary>
        /// An empty pattern list passes. The loop stops at the first failing pattern, so later
        /// patterns add no traces.
        /// </summary>
        private bool EvaluateParametersWithAndConnector(
            DFSensors.TriggerRule rule,
            object[] paramArray,
            ref TrackingContext tracking)
        {
            for (int i = 0; i < rule.Parameters.Length; ++i)
            {
                if (!IsParameterSatisfied(rule, paramArray, rule.Parameters[i], ref tracking))
                {
                    return false;
                }

            }

            return true;
        }

        /// <summary>
        /// An empty pattern list fails. The loop stops at the first satisfied pattern, but earlier
        /// failing patterns may already have recorded their traces.
        /// </summary>
        private bool EvaluateParametersWithOrConnector(
            DFSensors.TriggerRule rule,
            object[] paramArray,
            ref TrackingContext tracking)
        {
            for (int i = 0; i < rule.Parameters.Length; ++i)
            {
                if (IsParameterSatisfied(rule, paramArray, rule.Parameters[i], ref tracking))
                {
                    return true;
                }
            }

            return false;
        }

        private bool IsParameterSatisfied(
            DFSensors.TriggerRule rule,
            object[] paramArray,
            DFSensors.ObjectPattern pattern,
            ref TrackingContext tracking)
        {
            bool satisfied = true;

            // ParameterIndex must be between 1 and paramArray.Length, otherwise indexing throws.
            // For example, ParameterIndex 1 reads paramArray[0].
            int parameterIndex = pattern.ParameterIndex - 1; // we will receive this number from 1-x
            object paramObject = paramArray[parameterIndex];

            if (paramObject == null)
            {
                return false;
            }


            AssessTrace trace = null;

            if (pattern.RequiresTracked)
            {
                if (_assessContext.TraceMap.TryGetValue(paramObject, out trace))
                {
                    // The trace is recorded under the zero-based index, before the later checks
                    // run, so it stays recorded even if this parameter then fails.
                    tracking.AddTraceForParameter(trace, parameterIndex);
                }
                else
                {
                    satisfied = false;
                }
            }


            if (satisfied && pattern.StartsWithTaint)
            {
                satisfied = DoesValueStartWithTaint(pattern, paramObject, trace);
            }

            if (satisfied && pattern.GoodValueRegex != null)
            {
                // A match with the good-value pattern marks the parameter as safe,
                // in which case the rule is not satisfied and the event does not fire.
                satisfied = !pattern.GoodValueRegex.IsMatch(GetObjectAsString(paramObject));
            }

            if (satisfied)
            {
                TagRanges paramTagRanges = null;

                // Without a trace or top event, paramTagRanges stays null, and the parameter
                // passes only if the pattern has no tag constraints.
                if (trace?.TopEvent is object)
                {
                    // Arguments 1 and 2 are unboxed as int start and end whichever parameter the
                    // pattern targets. A non-int value throws InvalidCastException. Only the top
                    // event's tags inside that span are then considered.
                    if (rule.PerformPreMatchSubstring && paramArray.Length >= 3)
                    {
                        var substringStart = (int)paramArray[1];
                        var substringEnd = (int)paramArray[2];
                        paramTagRanges = new TagRanges();
                        paramTagRanges.Subset(trace.TopEvent.TagRanges, substringStart, substringEnd);
                    }
                    else if (pattern.RequiresTaintBeforeQs)
                    {
                        // A null result means the part before the query string carries no tags, so
                        // the parameter fails outright.
                        paramTagRanges = GetTagRangesForRequiresTaintBeforeQs(paramObject, trace);
                        if (paramTagRanges == null)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        paramTagRanges = trace.TopEvent.TagRanges;
                    }
                }

                satisfied = EvaluateTagRangeRequirements(pattern, paramTagRanges);
            }

            return satisfied;
        }

        /// <summary>
        /// Looks for '#' only when there is no '?'. For "/a/b?x=1", '?' is at 4, so only tags
        /// within the first 4 characters are kept. If the value has neither character, or begins
        /// with one (index 0), the trace's full top-event ranges are returned unchanged.
        /// </summary>
        private static TagRanges GetTagRangesForRequiresTaintBeforeQs(object param, AssessTrace previousTrace)
        {
            var paramString = GetObjectAsString(param);
            var qsOrHashIndex = paramString.IndexOf('?');
            if (qsOrHashIndex == -1)
            {
                qsOrHashIndex = paramString.IndexOf('#');
            }

            if (qsOrHashIndex > 0)
            {
                var stringStart = 0;
                var trimmedStringEnd = qsOrHashIndex;
                var paramTagRanges = new TagRanges();
                paramTagRanges.Subset(previousTrace.TopEvent.TagRanges, stringStart, trimmedStringEnd);
                if (!paramTagRanges.HasTags())
                {
                    //if the request contextd doesnt have the taint before the ?, then dont fire the rule
                    return null;
                }
                else
                {
                    return paramTagRanges;
                }
            }
            else
            {
                //if url doesnt have qs, then reset start of stringto 0
                return previousTrace.TopEvent.TagRanges;
            }
        }

        /// <summary>
        /// Fails without a top event. Passes either when UntrustedStart matches and UNTRUSTED is
        /// present at the offset equal to the match length, or when UNTRUSTED is present at offset
        /// 0.
        /// </summary>
        private static bool DoesValueStartWithTaint(DFSensors.ObjectPattern pattern, object param, AssessTrace previousTrace)
        {
            if (previousTrace?.TopEvent == null)
            {
                return false;
            }
            var lastEvent = previousTrace.TopEvent;

            if (pattern.UnsafeStart != null)
            {
                var paramString = GetObjectAsString(param);
                var startMatch = pattern.UnsafeStart.Match(paramString);
                if (startMatch.Success)
                {
                    // The match length is used as the offset. For a length-5 match at the start of
                    // the value, this checks the tags at the first character after the match.
                    var starts = lastEvent.TagRanges.GetTagsAtBoundary(startMatch.Length);
                    if (starts?.Contains("UNTRUSTED") == true)
                    {
                        // Even though the value doesn't necessarily start with this pattern, untrusted data appears to have been concatenated behind it
                        return true;
                    }
                }
            }
                  
            var tagRanges = lastEvent.TagRanges.GetTagsAtBoundary(0);
            if (tagRanges == null)
            {
                return false;
            }

            // We wouldn't have gotten this far without trusting that pattern.StartsWithTaint is true...
            // when will this fail?
            //
            // This is only true if there's no whitelist entry blocking this  value.  So, be careful not
            // to look at whitelist based value - in particular don't check to see if we're trusting SQL
            // keywords in the typical ingress case.
            if (!tagRanges.Contains("UNTRUSTED"))
            {
                return false;
            }

            return true;
        }

        // Given a pattern and a set of tag ranges, verify all the tag constraints (required and disallowed)
        private static bool EvaluateTagRangeRequirements(DFSensors.ObjectPattern pattern, TagRanges tagRanges)
        {
            // With no constraints this passes even for null ranges. RequiredTags and
            // DisallowedTags must both be non-null arrays.
            if (pattern.RequiredTags.Length == 0 && pattern.DisallowedTags.Length == 0)
            {
                // No tag constraints; nothing to do
                return true;
            }

            if (tagRanges != null)
            {
                // For each point in the string where the tags change...get the tags at that point...
                var interestingPoints = tagRanges.GetRangeBoundaries();

                // Passes as soon as one single boundary has every required tag and no disallowed
                // tag; tags are not combined across boundaries. Example: with UNTRUSTED required
                // and B disallowed, boundary 0 holding {UNTRUSTED, B} fails, but boundary 5
                // holding {UNTRUSTED} makes the result true.
                for (int f = 0; f < interestingPoints.Count; ++f)
                {
                    var tagsAtPoint = tagRanges.GetTagsAtBoundary(interestingPoints[f]);

                    if (tagsAtPoint == null)
                    {
                        continue;
                    }

                    if (pattern.MatchesAllRequiredTags(tagsAtPoint, pattern.RequiresTracked) &&
                        !pattern.MatchesAnyDisallowedTags(tagsAtPoint))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
