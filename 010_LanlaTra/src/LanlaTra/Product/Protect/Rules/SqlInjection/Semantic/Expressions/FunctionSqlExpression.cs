/*
 * Base for SQL function calls that evaluate to a single expression once their arguments are
 * reduced. The sealed Reduce unwraps a lone grouping container into its children and reduces each
 * argument through FunctionParameters. If any argument is unknown it returns unknown at once;
 * otherwise the protected overload computes the result. The outer call then stamps this node's
 * Context onto whatever comes back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions
{
    /// <summary>
    /// Base class of all function expressions.
    /// </summary>
    public abstract class FunctionSqlExpression : ContainerSqlExpression
    {
        /// <summary>
        /// Gets or sets the function name.
        /// </summary>
        /// <value>
        /// The function name.
        /// </value>
        public virtual string FunctionName { get; set; }

        public sealed override SqlExpression Reduce()
        {
            var functionExpressions = Expressions;
            // Only an exact ContainerSqlExpression is unwrapped; subclasses such as nested
            // functions or conditions stay as one argument, so f((a, b)) gets two parameters while
            // f(g(x)) gets one.
            if (functionExpressions.Count == 1)
            {
                if (Expressions.Single() is ContainerSqlExpression singleExpression
                    && singleExpression.GetType() == typeof(ContainerSqlExpression))
                {
                    // Nested parameters end as ContainerSqlExpression
                    functionExpressions = singleExpression.Expressions;
                }
            }

            FunctionParameters parameters = new FunctionParameters(functionExpressions);
            // Because of this check, overrides never see an unknown argument.
            SqlExpression reducedExpression = parameters.ContainsUnknowns ? new UnknownSqlExpression() : Reduce(parameters);
            reducedExpression.Context = Context;
            return reducedExpression;
        }

        protected virtual SqlExpression Reduce(FunctionParameters parameters)
        {
            // Functions without an override reduce to unknown.
            return new UnknownSqlExpression();
        }

        public override string ToString()
        {
            // Prints the original children, so a grouped single argument appears in the
            // container's own format rather than as its unwrapped parts.
            string output = string.Join(", ", Expressions.Select(x => x.ToString()).ToArray());
            return FunctionName + "(" + output + ")";
        }

#pragma warning disable SA1201 // Elements must appear in the correct order
        /// <summary>
        /// Holds the reduced arguments in their original order; enumeration yields those reduced
        /// values, not the source expressions.
        /// </summary>
        protected class FunctionParameters : IEnumerable<SqlExpression>
        {
            private readonly IList<SqlExpression> _parameters;

            public bool ContainsUnknowns { get; }
            public int Count => _parameters.Count;

            public FunctionParameters(IList<SqlExpression> expressions)
            {
                _parameters = new List<SqlExpression>();

                ContainsUnknowns = false;

                for (int i = 0; i < expressions.Count; i++)
                {
                    SqlExpression expression = expressions[i].Reduce();

                    _parameters.Add(expression);

                    if (expression is UnknownSqlExpression)
                    {
                        ContainsUnknowns = true;
                    }
                }
            }

            /// <summary>
            /// Returns false with a null expression when the index is out of range or the reduced
            /// argument is not a T.
            /// </summary>
            public bool TryGetReduced<T>(int index, out T expression)
                where T : SqlExpression
            {
                expression = null;

                if (index < 0 || index >= _parameters.Count)
                {
                    return false;
                }

                if (_parameters[index] is T exprAsType)
                {
                    expression = exprAsType;
                }

                return expression != null;
            }

            public IEnumerator<SqlExpression> GetEnumerator()
            {
                return _parameters.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
#pragma warning restore SA1201 // Elements must appear in the correct order
    }
}
