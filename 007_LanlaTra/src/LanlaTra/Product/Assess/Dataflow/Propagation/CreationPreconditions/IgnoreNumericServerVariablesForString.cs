using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions
{
    /// <summary>
    /// ProtectionContext.GetServerVariables returns a NameValueCollection. This winds up with integers being returned
    /// when the actual key is null. Adding this pattern to ignore strings that are numeric (which matches int.ToString()
    /// as well. 
    /// </summary>
    public class IgnoreNumericServerVariablesForString : IBeforeCreateTraceCondition
    {
        private static readonly Regex _isNumeric = new Regex(@"^[0-9]+$", RegexOptions.Compiled);

        public bool ShouldCancelPropagation(
            ref DataFlowContext context,
            object target,
            List<AssessTrace> previousTraces)
        {
            // Assumes at least one previous trace; the event limit check guards this.
            var origin = previousTraces[0].TopEvent.InputOriginSourceType;

            // Only pure digit strings such as "42" are dropped; "-1", "" or "4a" do not match and
            // stay tracked.
            if (origin == InputOriginSourceType.SERVER_VARIABLE &&
                target is string s &&
                _isNumeric.IsMatch(s))
            {
                return true;
            }

            return false;
        }
    }
}
