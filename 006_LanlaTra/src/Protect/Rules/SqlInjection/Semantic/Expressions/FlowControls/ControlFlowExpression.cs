/*
 * Serves as the base for control-flow expressions such as CASE and WHEN. Reduce() reduces each
 * child once into a ControlParameters snapshot, passes it to the overridable
 * Reduce(ControlParameters), and stamps the result with this node's parse context. A subclass that
 * cannot decide returns the base result, an UnknownSqlExpression.
 */
using System.Collections.Generic;
using Antlr4.Runtime;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.FlowControls
{
    public class ControlFlowExpression : ContainerSqlExpression
    {
        public virtual string ControlName { get; set; }

        public override SqlExpression Reduce()
        {
            var expression = Reduce(new ControlParameters(Expressions));
            // Copying Context keeps the reduced result tied to the source text of the original
            // node.
            expression.Context = Context;

            return expression;
        }

        protected virtual SqlExpression Reduce(ControlParameters parameters)
        {
            return new UnknownSqlExpression();
        }

        protected class ControlParameters
        {
            private readonly IList<SqlExpression> _parameters;

            public int Count => _parameters.Count;

            /// <summary>
            /// Children are reduced eagerly and in order, one result per child, so indices here
            /// match indices in Expressions.
            /// </summary>
            public ControlParameters(IList<SqlExpression> expressions)
            {
                _parameters = new List<SqlExpression>();

                for (var index = 0; index < expressions.Count; index++)
                {
                    var parameterExpression = expressions[index].Reduce();
                    _parameters.Add(parameterExpression);
                }
            }

            /// <summary>
            /// Returns false with a null out value for out-of-range indices, including negative
            /// ones, or when the reduced value is not of type T.
            /// </summary>
            public bool TryGetReduced<T>(int index, out T expression)
                where T : SqlExpression
            {
                expression = null;
                if (index >= 0
                    && index < _parameters.Count
                    && _parameters[index] is T reducedValue)
                {
                    expression = reducedValue;
                }
                return expression != null;
            }

            /// <summary>
            /// Only a WHEN with exactly two children, input and result, qualifies. Its children are
            /// reduced here because WhenControl.Reduce returns the node unreduced.
            /// </summary>
            public bool TryGetReducedWhen(int index, out SqlExpression inputExpression, out SqlExpression resultExpression)
            {
                inputExpression = null;
                resultExpression = null;
                if (TryGetReduced(index, out WhenControl whenReduced)
                    && whenReduced.Expressions.Count == 2)
                {
                    inputExpression = whenReduced.Expressions[0].Reduce();
                    resultExpression = whenReduced.Expressions[1].Reduce();
                }

                return inputExpression != null;
            }
        }
    }
}
