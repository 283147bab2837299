using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions
{
    /// <summary>
    ///     Special case for IIS where the value, when it's numeric, is duplicated with different casing.
    ///     i.e server.variable[x] equals Server.variable[x]
    ///     We ignore the server.variable[x] since it's usually the weird one.
    /// </summary>
    public class IgnoreNumericServerVariablesForString : IBeforeCreateTraceCondition
    {
        /// <inheritdoc />
        public bool ShouldCancelPropagation(ref DataFlowContext context, object target, List<AssessTrace> previousTraces)
        {
            // Only the first trace's top event is consulted, so an empty list throws here.
            switch (previousTraces[0].TopEvent.InputOriginSourceType)
            {
                case InputOriginSourceType.SERVER_VARIABLE:
                    // Only digits-only strings cancel; for example "8080" cancels while "80a" or
                    // an empty string does not.
                    if (target is string targetString && NumericRegex.IsMatch(targetString)) return true;
                    break;
            }

            return false;
        }

        /// <summary>
        /// Compiled once and shared by all instances because this check can run on every
        /// propagation.
        /// </summary>
        private static readonly Regex NumericRegex = new Regex("^[0-9]+$", RegexOptions.Compiled);
    }
}
