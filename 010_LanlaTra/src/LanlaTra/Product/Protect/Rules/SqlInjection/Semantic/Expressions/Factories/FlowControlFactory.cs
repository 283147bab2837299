/*
 * Turns a CASE or WHEN keyword, in any letter case, into a new control-flow expression. Any other
 * keyword is wrapped in an unknown control.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.FlowControls;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Factories
{
    public class FlowControlFactory : IFlowControlFactory
    {
        static readonly Dictionary<string, Func<ControlFlowExpression>> ControlFactories
           = new Dictionary<string, Func<ControlFlowExpression>>(StringComparer.OrdinalIgnoreCase) {
            {"CASE",()=> new CaseControl()},
            {"WHEN",()=> new WhenControl()}
           };

        public ControlFlowExpression Create(string opName)
        {
            if (ControlFactories.TryGetValue(opName, out Func<ControlFlowExpression> factory)) {
                return factory();
            }
            // An unmatched name such as "IF" still produces an expression, an UnknownControl,
            // instead of null.
            return new UnknownControl(opName);
        }
    }
}
