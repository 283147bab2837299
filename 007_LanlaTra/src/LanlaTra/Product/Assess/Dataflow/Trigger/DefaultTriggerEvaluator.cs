/*
 * Decides whether a trigger rule fires for one intercepted call by testing, in order, the target
 * object, the return value and the parameters against the rule's object patterns. A pattern can
 * demand that the value be found in the thread's trace map, start with taint, not match a
 * good-value regex, and carry every required tag and no disallowed tag at some tag-range boundary.
 * Trace-map keys come from the injected key adapter, and each trace found is recorded on the
 * tracking context as it is matched. Parameter patterns are combined with AND or OR according to
 * the rule's connector, and ExplodeParameter lets subclasses test several values for one argument.
 */
using System;
using System.Collections.Generic;
using DalteNo.Policy.Dataflow;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;
using LanlaTra.Model.Trace.Cache;
using LanlaTra.Product.Assess.DataFlow.Tracking;
namespace LanlaTra.Product.Assess.DataFlow.Trigger
{
    public class DefaultTriggerEvaluator : ITriggerEvaluator
    {
        /// <summary>
        /// Source of the per-thread assess context whose TraceMap is queried for tracked values.
        /// </summary>
        private readonly IThreadDataContainer _threadDataContainer;
        /// <summary>
        /// Final check on the target object, run even when the rule defines no ThisObject pattern.
        /// </summary>
        private readonly IEvaluatorObjectFilter _objectFilter;
        /// <summary>
        /// Turns the target object or a parameter into the trace-map key; a null key counts as
        /// untracked.
        /// </summary>
        private readonly IEvaluatorTraceMapKeyAdapter _traceMapKeyAdapter;
        public DefaultTriggerEvaluator(IThreadDataContainer threadDataContainer, IEvaluatorObjectFilter objectFilter, IEvaluatorTraceMapKeyAdapter traceMapKeyAdapter)
        {
            _threadDataContainer = threadDataContainer;
            _objectFilter = objectFilter;
            _traceMapKeyAdapter = traceMapKeyAdapter;
        }
        /// <summary>
        /// Short-circuit &amp;&amp; means the return value is only tested once the target passes,
        /// and parameters only once both pass, so parameter traces reach tracking only after the
        /// target checks succeed.
        /// </summary>
        public virtual bool IsSatisfied(TriggerRule rule, ref DataFlowContext context, TrackingContext tracking)
        {
            return EvaluateThisObjectPattern(rule, context.ThisObject, ref tracking) && EvaluateReturnObjectPattern(rule, context.ReturnObject) && EvaluateParameters(rule, context.ParamArray, ref tracking);
        }
        private bool EvaluateReturnObjectPattern(TriggerRule rule, object retObject)
        {
            // With no return pattern or no regex the result is true; otherwise the call is
            // rejected when the return value's string form matches, e.g. a return of "safe"
            // against ^safe$ gives false.
            return !(rule.ReturnObject?.GoodValueRegex?.IsMatch(GetObjectAsString(retObject)) ?? false);
        }
        /// <summary>
        /// Never returns null: a null object, a null ToString result or a ToString that throws all
        /// give an empty string.
        /// </summary>
        private static string GetObjectAsString(object obj)
        {
            string text = null;
            try
            {
                text = obj?.ToString();
            }
            catch (Exception)
            {
            }
            return text ?? string.Empty;
        }
        private bool EvaluateThisObjectPattern(TriggerRule rule, object thisObject, ref TrackingContext tracking)
        {
            // 没有在Rule中定义。
            bool flag = true;
            ObjectPattern thisObject2 = rule.ThisObject;
            if (thisObject2 != null)
            {
                // this 参数不能为null。
                if (thisObject == null)
                {
                    return false;
                }
                // 是否要求参数必须经过污点追踪。 
                AssessTrace value = null;
                if (thisObject2.RequiresTracked)
                {
                    // The trace is recorded before the tag check below, so it stays in tracking
                    // even if the tag requirements then fail.
                    if (_traceMapKeyAdapter.AdaptThis(thisObject) is var tKey && tKey != null && _threadDataContainer.ThreadData.AssessContext?.TraceMap is ITraceMap traceMap && traceMap.TryGetValue(tKey, out value))
                    {
                        tracking.AddTraceForThis(value);
                    }
                    else
                    {
                        flag = false;
                    }
                }
                // 在this对象上寻找数据流的截止点，如果tagRange代表没有危险标记，那么返回false。
                if (flag && !EvaluateTagRangeRequirements(rule.ThisObject, value?.TopEvent.TagRanges))
                {
                    flag = false;
                }
            }
            // Runs for every target, including a null one when the rule has no ThisObject pattern.
            if (flag && !_objectFilter.IsSatisfied(thisObject))
            {
                flag = false;
            }
            return flag;
        }
        private bool EvaluateParameters(TriggerRule rule, object[] paramArray, ref TrackingContext tracking)
        {
            // A rule without parameter patterns places no demand on the arguments.
            if (rule.Parameters == null)
            {
                return true;
            }
            // Parameter patterns exist but the call supplied no argument array, so nothing can
            // match.
            if (paramArray == null)
            {
                return false;
            }
            // Any connector other than AND is handled as OR.
            if (rule.Connector != JunctionType.AND)
            {
                return EvaluateParametersWithOrConnector(rule, paramArray, ref tracking);
            }
            return EvaluateParametersWithAndConnector(rule, paramArray, ref tracking);
        }
        private bool EvaluateParametersWithAndConnector(TriggerRule rule, object[] paramArray, ref TrackingContext tracking)
        {
            // Stops at the first failing pattern; traces added by earlier passing patterns remain
            // in tracking.
            for (int i = 0; i < rule.Parameters.Length; i++)
            {
                if (!IsParameterSatisfied(rule, paramArray, rule.Parameters[i], ref tracking))
                {
                    return false;
                }
            }
            return true;
        }
        private bool EvaluateParametersWithOrConnector(TriggerRule rule, object[] paramArray, ref TrackingContext tracking)
        {
            // Stops at the first passing pattern, so later patterns are not evaluated and add no
            // traces.
            for (int i = 0; i < rule.Parameters.Length; i++)
            {
                if (IsParameterSatisfied(rule, paramArray, rule.Parameters[i], ref tracking))
                {
                    return true;
                }
            }
            return false;
        }
        private bool IsParameterSatisfied(TriggerRule rule, IReadOnlyList<object> paramArray, ObjectPattern pattern, ref TrackingContext tracking)
        {
            // ParameterIndex is one-based: an index of 2 selects paramArray[1].
            int num = pattern.ParameterIndex - 1;
            // The pattern passes if any value produced by ExplodeParameter passes; the default
            // yields just the argument itself.
            foreach (object item in ExplodeParameter(paramArray[num]))
            {
                if (IsParameterSatisfied(rule, num, item, paramArray, pattern, ref tracking))
                {
                    return true;
                }
            }
            return false;
        }
        private bool IsParameterSatisfied(TriggerRule rule, int adjustedIndex, object param, IReadOnlyList<object> paramArray, ObjectPattern pattern, ref TrackingContext tracking)
        {
            // A null value never satisfies a parameter pattern, whatever the pattern asks for.
            if (param == null)
            {
                return false;
            }
            AssessTrace previousTrace = null;
            object tKey;
            bool flag = true;
            // 要求参数必须经过污点追踪。
            if (pattern.RequiresTracked)
            {
                // A null key, a missing assess context or an absent map entry makes the value
                // count as untracked.
                if ((tKey = _traceMapKeyAdapter.AdaptParameter(adjustedIndex, param)) != null && _threadDataContainer.ThreadData.AssessContext?.TraceMap is ITraceMap traceMap && traceMap.TryGetValue(tKey, out previousTrace))
                {
                    tracking.AddTraceForParameter(previousTrace, adjustedIndex);
                }
                else
                {
                    flag = false;
                }
            }
            // 判断是否符合特定的危险字符开头模式。
            if (flag && pattern.StartsWithTaint)
            {
                // Needs the trace found above; without RequiresTracked previousTrace stays null
                // and this check always fails.
                flag = DoesValueStartWithTaint(pattern, param, previousTrace);
            }
            //判断输入参数与正则表达式是否匹配，匹配则代表不满足。
            if (flag && pattern.GoodValueRegex != null)
            {
                flag = !pattern.GoodValueRegex.IsMatch(GetObjectAsString(param));
            }
            if (!flag)
            {
                return false;
            }
            // Stays null for untracked values, in which case the final check passes only for
            // patterns with no required or disallowed tags.
            TagRanges tagRanges = null;
            if (previousTrace != null)
            {
                // With substring pre-matching the second and third arguments are read as start
                // index and length and passed to Subset over the trace's top-event ranges; if
                // either is not an int the pattern fails.
                if (rule.PerformPreMatchSubstring && paramArray.Count >= 3)
                {
                    if (!(paramArray[1] is int startIndex) || !(paramArray[2] is int length))
                    {
                        return false;
                    }
                    tagRanges = new TagRanges();
                    tagRanges.Subset(previousTrace.TopEvent.TagRanges, startIndex, length);
                }
                else if (pattern.RequiresTaintBeforeQs)
                {
                    // A null result means no tags lie before the query or fragment separator,
                    // which fails the pattern.
                    tagRanges = GetTagRangesForRequiresTaintBeforeQs(param, previousTrace);
                    if (tagRanges == null)
                    {
                        return false;
                    }
                }
                else
                {
                    tagRanges = previousTrace.TopEvent.TagRanges;
                }
            }
            return EvaluateTagRangeRequirements(pattern, tagRanges);
        }
        /// <summary>
        /// Extension point: a subclass can yield several values for one argument, and any one of
        /// them passing satisfies the pattern.
        /// </summary>
        protected virtual IEnumerable<object> ExplodeParameter(object param)
        {
            yield return param;
        }
        private static TagRanges GetTagRangesForRequiresTaintBeforeQs(object param, AssessTrace previousTrace)
        {
            string objectAsString = GetObjectAsString(param);
            int num = objectAsString.IndexOf('?');
            if (num == -1)
            {
                num = objectAsString.IndexOf('#');
            }
            if (num <= 0)
            {
                return previousTrace.TopEvent.TagRanges;
            }
            TagRanges tagRanges = new TagRanges();
            tagRanges.Subset(previousTrace.TopEvent.TagRanges, 0, num);
            if (!tagRanges.HasTags())
            {
                return null;
            }
            return tagRanges;
        }
        private static bool DoesValueStartWithTaint(ObjectPattern pattern, object param, AssessTrace previousTrace)
        {
            // A value with no trace cannot be shown to start with taint.
            if (previousTrace == null)
            {
                return false;
            }
            AssessEvent topEvent = previousTrace.TopEvent;
            string[] array = new string[2] { "http://", "https://" };
            foreach (string text in array)
            {
                if (GetObjectAsString(param).StartsWith(text, StringComparison.OrdinalIgnoreCase))
                {
                    HashSet<EventTag> tagsAtBoundary = topEvent.TagRanges?.GetTagsAtBoundary(text.Length);
                    if (tagsAtBoundary != null)
                    {
                        if (tagsAtBoundary.Contains(EventTag.Untrusted))
                        {
                            return true;
                        }
                        if (tagsAtBoundary.Contains(EventTag.PrefixedSafeRedirect))
                        {
                            return false;
                        }
                    }
                }
            }
            // Fallback on the tags at position 0: true only when Untrusted is present there and
            // PrefixedSafeRedirect is not.
            HashSet<EventTag> hashSet = topEvent.TagRanges?.GetTagsAtBoundary(0);
            if (hashSet == null || !hashSet.Contains(EventTag.Untrusted))
            {
                return false;
            }
            if (hashSet.Contains(EventTag.PrefixedSafeRedirect))
            {
                return false;
            }
            return true;
        }
        private static bool EvaluateTagRangeRequirements(ObjectPattern pattern, TagRanges tagRanges)
        {
            // Patterns without tag requirements pass even when there are no tag ranges.
            if (pattern.RequiredTags.Length == 0 && pattern.DisallowedTags.Length == 0)
            {
                return true;
            }
            if (tagRanges == null)
            {
                // Tag requirements exist but there are no ranges that could satisfy them.
                return false;
            }
            List<int> rangeBoundaries = tagRanges.GetRangeBoundaries();
            int i = 0;
            // Passes when at least one boundary's tag set holds every required tag and no
            // disallowed tag; RequiresTracked is also handed to the required-tag match.
            while (i < rangeBoundaries.Count)
            {
                HashSet<EventTag> tagsAtBoundary = tagRanges.GetTagsAtBoundary(rangeBoundaries[i]);
                if (tagsAtBoundary != null && pattern.MatchesAllRequiredTags(tagsAtBoundary, pattern.RequiresTracked) && !pattern.MatchesAnyDisallowedTags(tagsAtBoundary))
                {
                    return true;
                }
                i++;
            }
            return false;
        }
    }
}
