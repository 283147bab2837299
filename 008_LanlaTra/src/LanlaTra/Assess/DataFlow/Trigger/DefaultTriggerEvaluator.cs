using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Interfaces.App;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Utility.Watch;

namespace LanlaTra.Assess.DataFlow.Trigger
{
    /// <summary>
    /// Decides whether a sensitive call matches a trigger rule. The target object is checked first,
    /// then the return value, then the arguments, and evaluation stops at the first check that
    /// fails.
    /// </summary>
    public class DefaultTriggerEvaluator : ITriggerEvaluator
    {
        private readonly IAssessContext _assessContext;
        private readonly IEvaluatorObjectFilter _objectFilter;
        private readonly IEvaluatorTraceMapKeyAdapter _traceMapKeyAdapter;

        public DefaultTriggerEvaluator(IAssessContext assessContext, IEvaluatorObjectFilter objectFilter, IEvaluatorTraceMapKeyAdapter traceMapKeyAdapter)
        {
            _assessContext = assessContext;
            _objectFilter = objectFilter;
            _traceMapKeyAdapter = traceMapKeyAdapter;
        }

        /// <summary>
        /// Takes a <see cref="DataFlowContext"/> and evaluates it against a <see cref="TriggerRule"/>.  Since rules can
        /// end up being evaluated in multiple threads, the <see cref="TrackingContext"/> object passed in must
        /// be created each time the rule is evaluated.
        /// </summary>
        /// <param name="rule">Rule to evaluate against.</param>
        /// <param name="context">Dataflow context.</param>
        /// <param name="tracking">Reference to per-evaluation tracking object.</param>
        /// <returns>True if the data flow context satisfies the rule, otherwise false.</returns>
        public virtual bool IsSatisfied(TriggerRule rule, ref DataFlowContext context, TrackingContext tracking)
        {
            // If a typename was specified, make sure it matches 'this', otherwise bail - note that if the rule has
            // a typename but no thisObject, then nothing should change.
            if (!string.IsNullOrEmpty(rule.InstanceOfClassName))
            {
                // A rule that names a type but gets a null target passes this check. Only a
                // non-null target whose exact runtime type name differs is rejected, and a
                // subclass counts as a different name.
                if (context.ThisObject != null && context.ThisObject.GetType().FullName != rule.InstanceOfClassName)
                {
                    return false;
                }
            }

            // All of these functions should parse the rule, the context, and update the metrics object accordingly.
            // If the function modifies the tracking object, it must use the ref keyword in its declaration.
            if (EvaluateThisObjectPattern(rule, context.ThisObject, ref tracking) &&
                EvaluateReturnObjectPattern(rule, context.ReturnObject) &&
                EvaluateParameters(rule, context.ParamArray, ref tracking))
            {
                return true;
            }
            return false;
        }

        private bool EvaluateReturnObjectPattern(TriggerRule rule, object retObject)
        {
            // A return value that matches the known-safe pattern means the call is not dangerous.
            // A rule with no return pattern or no safe regex always passes here.
            return rule.ReturnObject?.GoodValueRegex == null || !rule.ReturnObject.GoodValueRegex.IsMatch(GetObjectAsString(retObject));
        }

        private static string GetObjectAsString(object obj)
        {
            var str = string.Empty;
            try
            {
                // Throws on a null object, and the catch turns any exception into an empty string.
                // A null value or a failing ToString is therefore matched against the safe regex
                // as "".
                str = obj.ToString();
            }
            catch (Exception)
            {
            }
            return str;
        }

        private bool EvaluateThisObjectPattern(TriggerRule rule, object thisObject, ref TrackingContext tracking)
        {
            bool result = true;

            // Trigger rule doesn't care about this beyond the object filter.
            if (rule.ThisObject != null)
            {
                // This is required but was null.  Therefore, we can't have a match.
                if (thisObject == null)
                {
                    return false;
                }
                AssessTrace previousTrace = null;

                // Check the Trace map if we need to see if the value was tracked by us.
                if (rule.ThisObject.RequiresTracked)
                {
                    // A null key is treated the same as an untracked object, so the rule fails
                    // when tracking is required.
                    var key = _traceMapKeyAdapter.AdaptThis(thisObject);
                    if (key != null && _assessContext.TraceMap.TryGetValue(key, out previousTrace))
                    {
                        tracking.AddTraceForThis(previousTrace);
                    }
                    else
                    {
                        // Not found in the map, therefore the trace is either not tracked or out of scope - 
                        // cannot use.
                        result = false;
                    }
                }

                // Evaluate the tag requirements of the object against the tags of its last event.
                if (result)
                {
                    // When tracking is not required, previousTrace stays null. The tag check then
                    // passes only if the pattern has no required or disallowed tags.
                    result = EvaluateTagRangeRequirements(rule.ThisObject, previousTrace?.TopEvent?.TagRanges);
                }
            }

            // If everything else passed, we need to check whether the filter is satisfied.
            if (result)
            {
                // The object filter runs even when the rule has no target pattern, so it can
                // reject a null target as well.
                result = _objectFilter.IsSatisfied(thisObject);
            }
            return result;
        }

        /// <summary>
        /// Checks each parameter in the rule, and compares to the data flow parameter array
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="paramArray"></param>
        /// <param name="tracking"></param>
        /// <returns></returns>
        private bool EvaluateParameters(TriggerRule rule, object[] paramArray, ref TrackingContext tracking)
        {

            if (rule.Parameters == null)
            {
                return true;
            }

            // The rule lists parameter patterns but the call has no argument array, so no pattern
            // can be met.
            if (paramArray == null)
            {
                return false;
            }

            if (rule.Connector == ConnectorType.And)
            {
                return EvaluateParametersWithAndConnector(rule, paramArray, ref tracking);
            }
            else
            {
                return EvaluateParametersWithOrConnector(rule, paramArray, ref tracking);
            }
        }

        /// <summary>
        /// All of the patterns in the rule must be satisfied.
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="paramArray"></param>
        /// <param name="tracking"></param>
        /// <returns></returns>
        private bool EvaluateParametersWithAndConnector(TriggerRule rule, object[] paramArray, ref TrackingContext tracking)
        {
            // For "and" connector, every parameter requirement must be met.
            for (int i = 0; i < rule.Parameters.Length; i++)
            {
                // The first failing pattern stops the loop. Traces added to tracking by earlier
                // patterns stay there even when the result is false.
                if (!IsParameterSatisfied(rule, paramArray, rule.Parameters[i], ref tracking))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only one pattern in the rule needs to be met.
        /// </summary>
        /// <param name="rule"></param>
        /// <param name="paramArray">Array of parameters passed into the function.</param>
        /// <param name="tracking"></param>
        /// <returns></returns>
        private bool EvaluateParametersWithOrConnector(TriggerRule rule, object[] paramArray, ref TrackingContext tracking)
        {
            for (int i = 0; i < rule.Parameters.Length; i++)
            {
                // Returns on the first pattern that passes, so later patterns add nothing to
                // tracking.
                if (IsParameterSatisfied(rule, paramArray, rule.Parameters[i], ref tracking))
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsParameterSatisfied(TriggerRule rule, IReadOnlyList<object> paramArray, ObjectPattern pattern, ref TrackingContext tracking)
        {
            // Parameter index in the rule is 1 indexed - so if we didn't substract it out, the check would fail.
            int adjustedIndex = pattern.ParameterIndex - 1;
            // ParameterIndex is 1-based, so 1 selects paramArray[0]. An index of 0 or one past the
            // argument count throws here instead of failing the match.
            var param = paramArray[adjustedIndex];

            // if a variadic parameter, one passing is enough
            foreach ( var exploded in ExplodeParameter(param))
            {
                // Any one exploded value that passes satisfies the whole pattern.
                if(IsParameterSatisfied(rule, adjustedIndex, exploded, paramArray, pattern, ref tracking))
                {
                    return true;
                }
            }

            return false;
        }

        private bool IsParameterSatisfied(TriggerRule rule, int adjustedIndex, object param, IReadOnlyList<object> paramArray, ObjectPattern pattern, ref TrackingContext tracking)
        { 
            bool result = true; // short circuit on false

            // If the parameter is null, no match is possible.
            if (param == null)
            {
                return false;
            }
            AssessTrace previousTrace = null;
            // Check the trace map if the pattern requires the param to be tracked.  If it does, perform the lookup
            // - if the parameter doesn't exist in the map, or the tags are wrong, fail evaluation.
            if (pattern.RequiresTracked)
            {
                // The 0-based index is passed, so the key adapter sees the same position as the
                // tracking context.
                var key = _traceMapKeyAdapter.AdaptParameter(adjustedIndex, param);
                if (key != null && _assessContext.TraceMap.TryGetValue(key, out previousTrace))
                {
                    tracking.AddTraceForParameter(previousTrace, adjustedIndex);
                }
                else
                {
                    result = false;
                }
            }

            // If we get here, all of the required tags probably exist, but we need to check a few other things.
            if (result)
            {
                // If we require the value start with taint at a certain index (string index operations), check it now.
                if (pattern.StartsWithTaint)
                {
                    // An untracked parameter has no trace, which always makes this check fail.
                    result = DoesValueStartWithTaint(pattern, param, previousTrace);
                }
            }

            // If we would still pass, check the Regex - note that we definitely do want to check the regex last,
            // because it is the most expensive operation of all of the checks.  O(string length)
            if (result)
            {
                if (pattern.GoodValueRegex != null)
                {
                    result = !pattern.GoodValueRegex.IsMatch(GetObjectAsString(param));
                }
            }

            // If we made it through everything without failing, evaluate the tag ranges vs the pattern requirements.
            if (result)
            {
                TagRanges ranges = null;
                // Since (string) rules can use the same sink rules as (int) rules, we have to be a bit more
                // careful there.
                if (previousTrace?.TopEvent != null)
                {
                    // Clips the tags to the slice the call reads when the call takes a string
                    // followed by begin and end indices. The casts throw if the second or third
                    // argument is not a boxed int.
                    if (rule.PerformPreMatchSubstring && paramArray.Count >= 3)
                    {
                        // we just have to use the tags between the begin and end index
                        int beginIndex = (int)paramArray[1];
                        int endIndex = (int)paramArray[2];
                        TagRanges startTags = new TagRanges();
                        startTags.Subset(previousTrace.TopEvent.TagRanges, beginIndex, endIndex);
                        ranges = startTags;

                    }
                    else if (pattern.RequiresTaintBeforeQs)
                    {
                        // A null result means nothing before the query marker carries any tags,
                        // and the parameter fails outright.
                        ranges = GetTagRangesForRequiresTaintBeforeQs(param, previousTrace);
                        if(ranges == null)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // we have a parameter we can track, and was last seen in an event somewhere
                        ranges = previousTrace.TopEvent.TagRanges;
                    }
                }

                // With no trace, ranges is null. This passes only when the pattern has no tag
                // requirements.
                result = EvaluateTagRangeRequirements(pattern, ranges);
            }

            return result;
        }

        /// <summary>
        /// The default yields the argument unchanged. Overrides can split an argument into several
        /// values, such as the items of a variadic array.
        /// </summary>
        protected virtual IEnumerable<object> ExplodeParameter(object param)
        {
            yield return param;
        }

        /// <summary>
        /// Returns the tag ranges of the substring before the first '?' (or, if there is none, the first '#').
        /// </summary>
        /// <param name="param">Parameter to the security sensor, which are strings for SQL injection rule.</param>
        /// <param name="previousTrace">Previous trace which was stored in the trace map.</param>
        /// <returns>The previous tag ranges if no such substring exists, the substring tags if they hold any tags,
        /// otherwise null.</returns>
        private static TagRanges GetTagRangesForRequiresTaintBeforeQs(object param, AssessTrace previousTrace)
        {
            var str = GetObjectAsString(param);
            // For "a?b#c" the cut is at index 1, at '?'. The '#' is used only when there is no
            // '?'.
            var index = str.IndexOf('?');
            if (index == -1)
            {
                index = str.IndexOf('#');
            }

            // If there is no substring before the marker, return the previous tag ranges for analysis.
            if (index <= 0)
            {
                return previousTrace.TopEvent.TagRanges;
            }

            var tagRanges = new TagRanges();
            tagRanges.Subset(previousTrace.TopEvent.TagRanges, 0, index);
            if (tagRanges.HasTags())
            {
                return tagRanges;
            }
            return null;
        }

        /// <summary>
        /// Does the regex and string length check to determine if there is an indicator of taint at the start of the
        /// string.
        /// </summary>
        /// <param name="pattern">Object pattern with group that may match no tags.</param>
        /// <param name="param">Object to compare.</param>
        /// <param name="previousTrace">Previous trace or null if not tracked.</param>
        /// <returns></returns>
        private static bool DoesValueStartWithTaint(ObjectPattern pattern, object param, AssessTrace previousTrace)
        {
            // The check needs the trace's last event, so an untracked value never starts with
            // taint.
            if(previousTrace?.TopEvent == null)
            {
                return false;
            }
            AssessEvent topEvent = previousTrace.TopEvent;

            if (pattern.UnsafeStart != null)
            {
                string str = GetObjectAsString(param);
                Match m = pattern.UnsafeStart.Match(str);
                if (m.Success) 
                {
                    // The boundary at the end of the unsafe-start match is checked. If the text
                    // after a prefix such as "abc" is untrusted, the tags at boundary 3 decide the
                    // result.
                    HashSet<string> tagSet = topEvent.TagRanges.GetTagsAtBoundary(m.Length);
                    if(tagSet != null)
                    {
                        if(tagSet.Contains("UNTRUSTED"))
                        {
                            return true;
                        }
                    }
                }
            }

            // Special SQL Injection Check: String operations before character 0.
            HashSet<string> tagsAtStart = topEvent.TagRanges.GetTagsAtBoundary(0);
            // Shouldn't be null, but just in case.
            if (tagsAtStart == null)
            {
                return false;
            }

            // Do not pass unless there is an untrusted tag at the start of this string.  The regex may or may not
            // have validated this.
            if (!tagsAtStart.Contains("UNTRUSTED"))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Evaluates tag ranges for boundary features that must be present or absent.
        /// </summary>
        /// <param name="pattern">Object pattern evaluated against for requirement checks.</param>
        /// <param name="tagRanges">Tag ranges of current security sensor data.</param>
        /// <returns></returns>
        private static bool EvaluateTagRangeRequirements(ObjectPattern pattern, TagRanges tagRanges)
        {
            // If there are no tag requirements, return true.
            if(pattern.RequiredTags.Length == 0 && pattern.DisallowedTags.Length == 0)
            {
                return true;
            }

            if (tagRanges == null)
            {
                return false;
            }

            // Get the range boundaries.
            var boundaries = tagRanges.GetRangeBoundaries();

            // Iterate over the boundaries while checking the required and disallowed tags.
            for (int i = 0; i < boundaries.Count; i++)
            {
                // Get the tags of the current range.
                var tags = tagRanges.GetTagsAtBoundary(boundaries[i]);

                if (tags == null)
                {
                    continue;
                }

                // If tags don't match all required tags, then continue to the next boundary.
                if (!pattern.MatchesAllRequiredTags(tags, pattern.RequiresTracked))
                {
                    continue;
                }

                // A disallowed tag was found and this range doesn't qualify for this rule - see if the next range
                // does qualify.
                if (pattern.MatchesAnyDisallowedTags(tags))
                {
                    continue;
                }

                // If we have made it here, then we should have found a set that qualifies.
                return true;
            }
            return false;
        }
    }
}
