/*
 * Base for flow-control expressions such as CASE and WHEN. Reduce first reduces every child into a
 * ControlParameters list, then passes that list to the overridable Reduce overload, and finally
 * gives the result this node's Context. Subclasses read the reduced children through TryGetReduced
 * and TryGetReducedWhen; a subclass that does not override the overload reduces to an
 * UnknownSqlExpression.
 */
using System.Collections.Generic;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.FlowControls
{
    public class ControlFlowExpression : ContainerSqlExpression
    {
        public virtual string ControlName { get; set; }

        public override SqlExpression Reduce()
        {
            SqlExpression reduced = Reduce(new ControlParameters(Expressions));
            // The node that replaces this expression keeps this expression's source context.
            reduced.Context = Context;
            return reduced;
        }

        protected virtual SqlExpression Reduce(ControlParameters parameters)
        {
            return new UnknownSqlExpression();
        }

        protected class ControlParameters
        {
            private readonly IList<SqlExpression> _reducedExpressions;

            public ControlParameters(IList<SqlExpression> expressions)
            {
                _reducedExpressions = new List<SqlExpression>();
                for (var index = 0; index < expressions.Count; index++)
                {
                    SqlExpression parameter = expressions[index].Reduce();
                    _reducedExpressions.Add(parameter);
                }
            }

            public int Count => _reducedExpressions.Count;

            /// <summary>
            /// Gives false both for an index out of range and for a child that is not a T, so
            /// callers can test one index as a constant or as a WHEN.
            /// </summary>
            public bool TryGetReduced<T>(int index, out T expression) where T : SqlExpression
            {
                expression = null;
                if (index >= 0 && index < _reducedExpressions.Count)
                {
                    expression = _reducedExpressions[index] as T;
                }
                return expression != null;
            }

            public bool TryGetReducedWhen(int index, out SqlExpression inputExpression, out SqlExpression resultExpression)
            {
                inputExpression = null;
                resultExpression = null;
                if (TryGetReduced(index, out WhenControl when))
                {
                    if (when.Expressions.Count == 2)
                    {
                        // WHEN children are reduced only here, because WhenControl.Reduce returns
                        // itself; a WHEN without exactly two children gives false.
                        inputExpression = when.Expressions[0].Reduce();
                        resultExpression = when.Expressions[1].Reduce();
                    }
                }
                return inputExpression != null;
            }

        }
    }
}
