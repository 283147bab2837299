/*
 * Maps the CASE and WHEN keywords, in any letter case, to new control-flow nodes.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.FlowControls;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Factories
{
    public class FlowControlFactory : IFlowControlFactory
    {
        private static readonly Dictionary<string, Func<ControlFlowExpression>> ControlFactories = new Dictionary<string, Func<ControlFlowExpression>>(StringComparer.OrdinalIgnoreCase)
        {
            { "CASE", () => new CaseControl()},
            { "WHEN", () => new WhenControl()},
        };

        public ControlFlowExpression Create(string opName)
        {
            // Any other name gives an UnknownControl, whose ControlName wraps the name in question
            // marks, so parsing can go on.
            return ControlFactories.TryGetValue(opName, out var factory)
                ? factory()
                : new UnknownControl(opName);
        }
    }
}
