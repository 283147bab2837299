/*
 * Cancels propagation when the first previous trace's top event came from a server variable and
 * the returned string is one or more ASCII digits, such as "443". Inputs like "", "44a" or
 * non-string targets still propagate. At least one previous trace is expected.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using System.Text.RegularExpressions;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions
{
    public class IgnoreNumericServerVariablesForString : IBeforeCreateTraceCondition
    {
        private static readonly Regex _isNumeric = new Regex("^[0-9]+$", RegexOptions.Compiled);

        public bool ShouldCancelPropagation(ref DataflowContext context, object target, List<AssessTrace> previousTraces)
        {
            if (previousTraces[0].TopEvent.InputOriginSourceType == InputOriginSourceType.SERVER_VARIABLE &&
                target is string targetString && _isNumeric.IsMatch(targetString))
            {
                return true;
            }

            return false;
        }
    }
}
