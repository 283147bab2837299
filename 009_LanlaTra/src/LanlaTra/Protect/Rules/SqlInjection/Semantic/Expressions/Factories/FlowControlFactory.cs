/*
 * Turns a flow-control keyword into a new ControlFlowExpression: CASE and WHEN, in any letter
 * case, get their own types, and any other name becomes an UnknownControl.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.FlowControls;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Factories
{
    public class FlowControlFactory : IFlowControlFactory
    {
        private static readonly Dictionary<string, Func<ControlFlowExpression>> NamedFlowControls =
            new Dictionary<string, Func<ControlFlowExpression>>(StringComparer.OrdinalIgnoreCase)
            {
                { "CASE", () => new CaseControl() },
                { "WHEN", () => new WhenControl() }
            };

        public ControlFlowExpression Create(string opName)
        {
            if (NamedFlowControls.TryGetValue(opName, out Func<ControlFlowExpression> control))
            {
                return control();
            }
            // UnknownControl wraps the name in question marks, so "IIF" becomes "?IIF?".
            return new UnknownControl(opName);
        }
    }
}
