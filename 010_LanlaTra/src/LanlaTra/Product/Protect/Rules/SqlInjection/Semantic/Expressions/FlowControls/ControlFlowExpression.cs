/*
 * Base for control-flow SQL expressions. Reduce first reduces every child into a ControlParameters
 * list, passes that list to an overridable Reduce, and copies this node's Context onto the result.
 * The base overload returns an UnknownSqlExpression, so a subclass that does not override it
 * reduces to unknown.
 */
using System.Collections.Generic;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.FlowControls
{
    public class ControlFlowExpression : ContainerSqlExpression
    {
        public virtual string ControlName { get; set; }

        public override SqlExpression Reduce()
        {
            // Children are reduced before the overload sees them, so subclasses work on reduced
            // forms, not raw children.
            SqlExpression result = Reduce(new ControlParameters(Expressions));
            // The replacement node keeps the same Context as the node it replaces.
            result.Context = Context;
            return result;
        }

        protected virtual SqlExpression Reduce(ControlParameters parameters)
        {
            return new UnknownSqlExpression();
        }

        protected class ControlParameters
        {
            private readonly IList<SqlExpression> _parameters;

            public int Count => _parameters.Count;

            public ControlParameters(IList<SqlExpression> expressions)
            {
                _parameters = new List<SqlExpression>();
                SqlExpression parameter;
                for (int i = 0; i < expressions.Count; i++)
                {
                    parameter = expressions[i].Reduce();
                    _parameters.Add(parameter);
                }
            }

            public bool TryGetReduced<T>(int index, out T expression) where T : SqlExpression
            {
                expression = null;
                // An out-of-range index, including a negative one, returns false instead of
                // throwing.
                if (index < 0 || index >= _parameters.Count)
                {
                    return false;
                }
                // A parameter of another type also returns false, for example asking for a
                // WhenControl at an index that reduced to something else.
                var exp = _parameters[index] as T;
                if (exp != null)
                {
                    expression = exp;
                }
                return expression != null;
            }

            public bool TryGetReducedWhen(int index, out SqlExpression inputExpression,
            out SqlExpression resultExpression)
            {
                inputExpression = null;
                resultExpression = null;
                // This works because WhenControl.Reduce returns itself, so a WHEN child is still a
                // WhenControl after reduction.
                if (TryGetReduced(index, out WhenControl when))
                {
                    switch (when.Expressions.Count)
                    {
                        // Only a WHEN with exactly two children, the condition and the THEN
                        // result, is split. Any other count leaves both outputs null and returns
                        // false.
                        case 2:
                            inputExpression = when.Expressions[0].Reduce();
                            resultExpression = when.Expressions[1].Reduce();
                            break;
                    }
                }
                return inputExpression != null;
            }
        }
    }
}
