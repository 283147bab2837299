/*
 * Turns a flow-control keyword into a new control-flow expression. CASE and WHEN are recognized
 * regardless of case, and any other keyword produces an UnknownControl.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.FlowControls;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Factories
{
    public class FlowControlFactory : IFlowControlFactory
    {
        private static readonly Dictionary<string, Func<ControlFlowExpression>> ControlFactories = new Dictionary<string, Func<ControlFlowExpression>>(StringComparer.OrdinalIgnoreCase)
        {
            { "CASE", () => new CaseControl() },
            { "WHEN", () => new WhenControl() }
        };

        public ControlFlowExpression Create(string opName)
        {
            // For example "If" finds no entry, so the result is an UnknownControl whose
            // ControlName becomes "?If?".
            return ControlFactories.TryGetValue(opName, out Func<ControlFlowExpression> expressionResult) ?
                expressionResult() :
                new UnknownControl(opName);
        }
    }
}
