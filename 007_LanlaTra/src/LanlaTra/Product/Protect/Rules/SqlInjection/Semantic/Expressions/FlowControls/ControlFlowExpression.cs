/*
 * Base for control-flow nodes such as CASE and WHEN. Reduce first reduces every child. It then
 * hands them to a protected overload that subclasses override, and copies this node's Context onto
 * whatever comes back. The nested ControlParameters class gives typed, bounds-checked access to
 * the reduced children.
 */
using System;
using System.Collections.Generic;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.FlowControls
{
    public class ControlFlowExpression : ContainerSqlExpression
    {
        public virtual string ControlName { get; set; }

        public override SqlExpression Reduce()
        {
            // All children are reduced here, before the overload runs, so overrides only ever see
            // reduced children.
            var expression = Reduce(new ControlParameters(Expressions));
            // Without this the reduced result would lose the source context of the original
            // expression.
            expression.Context = Context;
            return expression;
        }

        protected virtual SqlExpression Reduce(ControlParameters parameters)
        {
            // Subclasses that don't override the overload reduce to an unknown expression.
            return new UnknownSqlExpression();
        }

        protected class ControlParameters
        {
            private readonly IList<SqlExpression> _parameters;

            public int Count => _parameters.Count;

            public ControlParameters(IList<SqlExpression> expressions)
            {
                _parameters = new List<SqlExpression>();

                for (var index = 0; index < expressions.Count; index++)
                {
                    var reduced = expressions[index].Reduce();
                    _parameters.Add(reduced);
                }
            }

            public bool TryGetReduced<T>(int index, out T expression)
                where T : SqlExpression
            {
                expression = null;

                // A negative or out-of-range index fails cleanly. So does a child of the wrong
                // type, because the "as T" cast gives null.
                if (index < 0 || index >= _parameters.Count)
                {
                    return false;
                }

                expression = _parameters[index] as T;
                return expression != null;
            }

            public bool TryGetReducedWhen(int index, out SqlExpression inputExpression, out SqlExpression resultExpression)
            {
                inputExpression = null;
                resultExpression = null;

                // This works because WhenControl.Reduce returns the node itself, so the WHEN node
                // is still in the reduced list.
                if (!TryGetReduced(index, out WhenControl @when))
                {
                    return false;
                }

                // A WHEN must have exactly two children, an input and a result; any other count
                // fails.
                if (@when.Expressions.Count != 2)
                {
                    return false;
                }

                inputExpression = @when.Expressions[0].Reduce();
                resultExpression = @when.Expressions[1].Reduce();
                // Success depends only on the input; resultExpression is handed back even if it is
                // null.
                return inputExpression != null;
            }
        }
    }
}
