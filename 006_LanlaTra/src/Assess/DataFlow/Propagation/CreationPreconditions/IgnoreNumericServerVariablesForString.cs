/*
 * Cancels trace creation for server variable values made up wholly of digits, judged by the top
 * event origin of the first previous trace.
 */
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using NLog;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions
{
    public class IgnoreNumericServerVariablesForString : IBeforeCreateTraceCondition
    {
        /// <summary>
        /// Matches one or more ASCII digits only, so "8080" matches while "-1", "1.5" and the empty
        /// string do not.
        /// </summary>
        private static readonly Regex _isNumeric = new Regex(@"^[0-9]+$", RegexOptions.Compiled);

        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            // Reads previousTraces[0] with no check, so callers must pass a non-empty list.
            if (previousTraces[0].TopEvent.InputOriginSourceType == InputOriginSourceType.SERVER_VARIABLE_VALUE)
            {
                //Get string representation of the value we are testing
                var returnObj = target as string;

                if (returnObj != null && _isNumeric.IsMatch(returnObj))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
