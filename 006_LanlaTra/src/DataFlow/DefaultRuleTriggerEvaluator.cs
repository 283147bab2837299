/*
 * Decides whether a method call matches a trigger rule by checking, in order, the receiver's exact
 * type name, a pattern on the receiver, a pattern on the return value and patterns on the
 * parameters; the first check that fails ends the evaluation with false. Receiver and parameter
 * patterns can require the object to have an entry in the assessment context's trace map. Any
 * trace found is appended to the caller's tracking context as a side effect, even if a later check
 * then fails. Tag-range requirements are tested on the trace's top event, which may first be
 * narrowed to a substring.
 */
using DalteNo.Policy;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace LanlaTra.DataFlow {
    public class DefaultRuleTriggerEvaluator : ITriggerEvaluator {
        /// <summary>
        /// Rule whose class name, receiver, return and parameter patterns and connector drive every
        /// check in this class; it is only read.
        /// </summary>
        private readonly TriggerRule _rule;
        /// <summary>
        /// Supplies TraceMap, the lookup from live objects to their recorded traces, used by the
        /// receiver and parameter checks.
        /// </summary>
        private readonly IAssessContext _assessContext;

        public DefaultRuleTriggerEvaluator(TriggerRule rule, IAssessContext assessContext) {
            _rule = rule;
            _assessContext = assessContext;
        }

        public bool IsTriggerSatisfied(ref DataFlowContext context, ref TrackingContext tracking) {

            // The comparison uses FullName exactly, so a subclass of the named type fails; the
            // check is skipped when the rule names no class or the receiver is null.
            if (!string.IsNullOrEmpty(_rule.InstanceOfClassName) && context.ThisObject != null) {
                var thisObjectType = context.ThisObject.GetType();
                if (_rule.InstanceOfClassName != thisObjectType.FullName) {
                    return false;
                }
            }

            if (!EvaluateThisObjectPattern(context.ThisObject, ref tracking)) {
                return false;
            }

            if (!EvaluateReturnObjectPattern(context.ReturnObject)) {
                return false;
            }

            // Parameters are checked last, so any receiver trace is already in tracking before
            // parameter traces are added.
            if (!EvaluateParameters(context.ParamArray, ref tracking)) {
                return false;
            }

            return true; // made it!
        }

        /// <summary>
        /// A return pattern can only reject: the check fails when the return value's string form
        /// matches GoodValueRegex, and passes when there is no pattern or no regex.
        /// </summary>
        private bool EvaluateReturnObjectPattern(object retObject) {
            bool result = true;
            if (_rule.ReturnObject != null) {
                if (result && _rule.ReturnObject.GoodValueRegex != null) {
                    result = !_rule.ReturnObject.GoodValueRegex.IsMatch(GetObjectAsString(retObject));
                }
            }
            return result;
        }

        /// <summary>
        /// Any ToString failure, including a call on a null object, yields an empty string, so the
        /// regex and IndexOf callers never receive null.
        /// </summary>
        private static string GetObjectAsString(object obj) {
            string strValue = String.Empty;

            try {
                strValue = obj.ToString();
            }
            catch (Exception) {
            }
            return strValue;
        }

        /// <summary>
        /// A receiver pattern needs a non-null receiver. Without RequiresTracked, previousTrace
        /// stays null and the tag check gets null ranges, which pass only if the pattern lists no
        /// required or disallowed tags.
        /// </summary>
        private bool EvaluateThisObjectPattern(object thisObject, ref TrackingContext tracking) {
            bool result = true;

            if (_rule.ThisObject != null) {
                if (thisObject == null) {
                    return false;
                }
                AssessTrace previousTrace = null;
                if (_rule.ThisObject.RequiresTracked) {
                    if (_assessContext.TraceMap.TryGetValue(thisObject, out previousTrace)) {
                        tracking.ThisObjectTracked = true;
                        tracking.AddTrace(previousTrace);
                    }
                    else {
                        result = false;
                    }
                }
                if (result) {
                    result = EvaluateTagRangeRequirements(_rule.ThisObject, previousTrace?.TopEvent?.TagRanges);
                }
            }

            return result;
        }

        /// <summary>
        /// Parameter patterns need a parameter array; the connector chooses whether every pattern
        /// or any one pattern must hold.
        /// </summary>
        private bool EvaluateParameters(object[] paramArray, ref TrackingContext tracking) {
            if (_rule.Parameters != null) {
                if (paramArray == null) {
                    return false;
                }
                if (_rule.Connector == PatternConnector.And) {
                    return EvaluateParametersWithAndConnector(paramArray, ref tracking);
                }
                else {
                    return EvaluateParametersWithOrConnector(paramArray, ref tracking);
                }
            }
            return true;
        }

        private bool EvaluateParametersWithAndConnector(object[] paramArray, ref TrackingContext tracking) {
            for (int i = 0; i < _rule.Parameters.Length; i++) {
                if (!IsParameterSatisfied(paramArray, _rule.Parameters[i], ref tracking)) {
                    return false;   // if a false is returned, we fail!
                }
            }
            return true;
        }

        /// <summary>
        /// Stops at the first satisfied pattern, so later patterns are neither checked nor add
        /// their traces to tracking; an empty pattern list gives false here, while the And form
        /// gives true.
        /// </summary>
        private bool EvaluateParametersWithOrConnector(object[] paramArray, ref TrackingContext tracking) {
            for (int i = 0; i < _rule.Parameters.Length; i++) {
                if (IsParameterSatisfied(paramArray, _rule.Parameters[i], ref tracking)) {
                    return true;   // if a true is returned, we satify rule!
                }
            }
            return false;
        }

        private bool IsParameterSatisfied(object[] paramArray, ObjectPattern pattern, ref TrackingContext tracking) {

            bool result = true;
            // ParameterIndex is one-based: a pattern index of 1 reads paramArray[0], and the
            // zero-based index is what gets recorded as tracked.
            int paramIndex = pattern.ParameterIndex - 1;
            var param = paramArray[paramIndex];
            // A null argument never satisfies a pattern, whatever the pattern asks for.
            if (param == null) {
                return false;
            }
            AssessTrace previousTrace = null;

            if (pattern.RequiresTracked) {
                if (_assessContext.TraceMap.TryGetValue(param, out previousTrace)) {
                    tracking.AddTrackedParameter(paramIndex);
                    tracking.AddTrace(previousTrace);
                }
                else {
                    result = false;
                }
            }

            if (result && pattern.StartsWithTaint) {
                result = DoesValueStartWithTaint(pattern, param, previousTrace);
            }

            // As with return values, matching the good-value regex makes the pattern fail for this
            // argument.
            if (result && pattern.GoodValueRegex != null) {
                result = !pattern.GoodValueRegex.IsMatch(GetObjectAsString(param));
            }

            if (result) {
                TagRanges resultTagRanges = null;
                if (previousTrace != null) {
                    if (previousTrace.TopEvent != null) {
                        // With PerformPreMatchSubstring, arguments 1 and 2 are read as int start
                        // and length, and the top event's tag ranges are narrowed to that span
                        // through Subset before the tag check.
                        if (_rule.PerformPreMatchSubstring && paramArray.Length >= 3) {
                            var start = (int)paramArray[1];
                            var length = (int)paramArray[2];
                            resultTagRanges = new TagRanges();
                            resultTagRanges.Subset(previousTrace.TopEvent.TagRanges, start, length);
                        }
                        else if (pattern.RequiresTaintBeforeQs) {
                            resultTagRanges = GetTagRangesForRequiresTaintBeforeQs(param, previousTrace);
                            if (resultTagRanges == null) {
                                return false;
                            }
                        }
                        else {
                            resultTagRanges = previousTrace.TopEvent.TagRanges;
                        }
                    }
                }
                // resultTagRanges is still null when the argument had no trace, so the tag
                // requirements then fail unless the pattern lists none.
                result = EvaluateTagRangeRequirements(pattern, resultTagRanges);
            }

            return result;
        }

        private TagRanges GetTagRangesForRequiresTaintBeforeQs(object param, AssessTrace previousTrace) {

            // find the first '?'
            string paramStr = GetObjectAsString(param);
            // When there is no '?', the first '#' is used instead; for the string abc?x=1 the
            // position is 3, so only the tag ranges covering abc are kept.
            var firstQPos = paramStr.IndexOf('?');
            if (firstQPos == -1) {
                firstQPos = paramStr.IndexOf('#');
            }
            // A position of 0 (separator first) or -1 (neither character found) skips the
            // narrowing and returns the full tag ranges.
            if (firstQPos > 0) {
                var startPos = 0;
                var length = firstQPos;
                var resultTagRanges = new TagRanges();
                resultTagRanges.Subset(previousTrace.TopEvent.TagRanges, startPos, length);   // this will trim off query string and the '?'
                if (!resultTagRanges.HasTags()) {
                    return null;
                }
                return resultTagRanges;
            }
            
            return previousTrace.TopEvent.TagRanges;
        }

        // this just will check the outermost trace to see if it starts with untrusted
        private static bool DoesValueStartWithTaint(ObjectPattern pattern, object param, AssessTrace previousTrace) {

            if (previousTrace != null && previousTrace.TopEvent != null) {
                var previousEvent = previousTrace.TopEvent;
                // The boundary at offset 0 is tested first; if its tags include UNTRUSTED, the
                // value starts with taint.
                var tagsAtBoundary = previousEvent.TagRanges.GetTagsAtBoundary(0);
                if (tagsAtBoundary != null && tagsAtBoundary.Contains("UNTRUSTED")) {
                    return true;    // good, we found the tag!
                }
                // Otherwise, when UnsafeStart matches the string form, the boundary at an offset
                // equal to the match length is tested, so a 4-character match looks at boundary 4.
                if (pattern.UnsafeStart != null) {
                    var strValue = GetObjectAsString(param);
                    var result = pattern.UnsafeStart.Match(strValue);
                    if (result.Success) {
                        tagsAtBoundary = previousEvent.TagRanges.GetTagsAtBoundary(result.Length);
                        if (tagsAtBoundary != null && tagsAtBoundary.Contains("UNTRUSTED")) {
                            return true;    // if we got here, it means we found TaintedStart regex matches and start is untrusted
                        }
                    }
                }
            }
            // No trace or no top event means taint at the start cannot be shown, so the pattern
            // fails.
            return false;
        }

        private static bool EvaluateTagRangeRequirements(ObjectPattern pattern, TagRanges tagRanges) {
            if (pattern.RequiredTags.Length == 0 && pattern.DisallowedTags.Length == 0) {
                return true; // no flags set on the rule, immediate success
            }
            if (tagRanges != null) {
                var tagRangeBoundaries = tagRanges.GetRangeBoundaries();
                // Succeeds at the first boundary whose tag set holds every required tag and no
                // disallowed one; each boundary's set is tested on its own.
                foreach (int index in tagRangeBoundaries) {   // walk the tag ranges to see if we got a match
                    var tagsAtBoundary = tagRanges.GetTagsAtBoundary(index);
                    if (tagsAtBoundary != null && pattern.MatchesAllRequiredTags(tagsAtBoundary, pattern.RequiresTracked)
                        && !pattern.MatchesAnyDisallowedTags(tagsAtBoundary)) {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
