/*
 * Base for SQL function calls whose value can be computed from constant arguments. The sealed
 * Reduce unwraps a lone plain parenthesized group into its members, reduces every argument through
 * FunctionParameters, and returns unknown when any argument reduced to unknown; otherwise the
 * subclass's Reduce(FunctionParameters) computes the value. Either way the result receives this
 * call's Context.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions
{
    public abstract class FunctionSqlExpression : ContainerSqlExpression
    {
        private string _functionName;
        public virtual string FunctionName { get => _functionName; set => _functionName = value; }

        public sealed override SqlExpression Reduce()
        {
            var param = Expressions;
            // The exact-type check unwraps only a plain container: one holding a and b becomes two
            // arguments, while a single nested function or operator, being a subclass, stays one
            // argument.
            if (Expressions.Count == 1)
            {
                // special case: in SQL, a single parenthesized expression can be used whenever a parameter is expected.
                if (Expressions.Single() is ContainerSqlExpression innerContainer && innerContainer.GetType() == typeof(ContainerSqlExpression))
                    param = innerContainer.Expressions;
            }

            var parameters = new FunctionParameters(param);

            // Subclass overloads never see an argument list containing unknowns, so they may
            // assume every argument reduced to something known.
            var reduced = ((parameters?.ContainsUnknowns ?? true) ? new UnknownSqlExpression() as SqlExpression : Reduce(parameters));
            reduced.Context = Context;
            return reduced;
        }

        /// <summary>
        /// Overridden per function; without an override every call reduces to unknown.
        /// </summary>
        protected virtual SqlExpression Reduce(FunctionParameters parameters)
        {
            return new UnknownSqlExpression();
        }

        public override string ToString()
        {
            string paramText = string.Join(", ", Expressions.Select(expression => expression.ToString()).ToArray());
            return FunctionName + "(" + paramText + ")";
        }


        protected class FunctionParameters : IEnumerable<SqlExpression>
        {
            private readonly IList<SqlExpression> _sqlExpressions;

            public bool ContainsUnknowns { get; }

            public int Count => _sqlExpressions.Count;

            /// <summary>
            /// Reduces each argument once, in order, and records whether any came out unknown.
            /// </summary>
            public FunctionParameters(IList<SqlExpression> expressions)
            {
                _sqlExpressions = new List<SqlExpression>();
                ContainsUnknowns = false;

                for (int i = 0; i < expressions.Count; ++i)
                {
                    var reducedExpression = expressions[i].Reduce();

                    _sqlExpressions.Add(reducedExpression);

                    if (reducedExpression is UnknownSqlExpression)
                    {
                        ContainsUnknowns = true;
                    }
                }
            }

            /// <summary>
            /// False with a null out value for an out-of-range index or an argument that is not a
            /// T.
            /// </summary>
            public bool TryGetReduced<T>(int index, out T expression) where T : SqlExpression
            {
                expression = null;
                if (index >= 0 && index < _sqlExpressions.Count)
                {
                    var currentExpression = _sqlExpressions[index] as T;
                    if (currentExpression != null)
                    {
                        expression = currentExpression;
                    }
                }

                return expression != null;
            }

            public IEnumerator<SqlExpression> GetEnumerator()
            {
                return _sqlExpressions.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
