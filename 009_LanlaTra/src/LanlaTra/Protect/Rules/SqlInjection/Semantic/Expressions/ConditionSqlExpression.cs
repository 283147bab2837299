/*
 * Models a named SQL condition whose arguments are reduced before evaluation. Reduce wraps the
 * children in ConditionParameters, which reduces each one, then passes them to the overridable
 * Reduce(ConditionParameters) and stamps the result with this node's Context. The base overload
 * yields unknown, so only subclasses produce values, querying arguments by index, type or
 * predicate. Unknown arguments are not filtered out here; the subclass decides what they mean.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions
{
    public class ConditionSqlExpression : ContainerSqlExpression
    {
        public virtual string ConditionName { get; set; }

        public override SqlExpression Reduce()
        {
            // Constructing the parameters reduces every child immediately, once per child, before
            // the subclass sees them.
            var parameters = new ConditionParameters(Expressions);
            var reduced = Reduce(parameters);
            // Copying Context keeps the reduced value tied to the source text of the condition.
            reduced.Context = Context;
            return reduced;
        }

        protected virtual SqlExpression Reduce(ConditionParameters parameters)
        {
            return new UnknownSqlExpression();
        }

        public override string ToString()
        {
            return ConditionName + "(" + string.Join(", ", Expressions.Select(expression => expression.ToString()).ToArray()) + ")";
        }

        protected class ConditionParameters
        {
            private readonly IList<SqlExpression> _parameters;

            /// <summary>
            /// True when at least one reduced argument is an UnknownSqlExpression.
            /// </summary>
            public bool ContainsUnknowns { get; }

            public int Count => _parameters.Count;

            public ConditionParameters(IList<SqlExpression> expressions)
            {
                _parameters = new List<SqlExpression>(expressions.Count);
                ContainsUnknowns = false;

                for (int i = 0; i < expressions.Count; ++i)
                {
                    var reducedExpression = expressions[i].Reduce();
                    _parameters.Add(reducedExpression);

                    if (reducedExpression is UnknownSqlExpression)
                    {
                        ContainsUnknowns = true;
                    }
                }
            }

            /// <summary>
            /// Returns false with a null out value when the index is out of range or the reduced
            /// argument is not a T; index 2 on two arguments gives false.
            /// </summary>
            public bool TryGetReduced<T>(int index, out T expression) where T : SqlExpression
            {
                expression = null;
                if (index >= 0 && index < _parameters.Count)
                {
                    var currentExpression = _parameters[index] as T;
                    if (currentExpression != null)
                    {
                        expression = currentExpression;
                    }
                }

                return expression != null;
            }

            public bool TryGetReduced(int index, Type searchType, out SqlExpression expression)
            {
                expression = null;
                if (index >= 0 && index < _parameters.Count)
                {
                    if (searchType.IsInstanceOfType(_parameters[index]))
                    {
                        expression = _parameters[index];
                    }
                }

                return expression != null;
            }

            /// <summary>
            /// Scans reduced arguments in order and returns true at the first T that satisfies the
            /// predicate; arguments of other types are skipped.
            /// </summary>
            public bool ContainsAnyOf<T>(Func<T, bool> predicate) where T : SqlExpression
            {
                for (int index = 0; index < _parameters.Count; ++index)
                {
                    if (_parameters[index] is T expression)
                    {
                        if (predicate(expression))
                        {
                            return true;
                        }
                    }
                }

                return false;
            }

            public bool ContainsAnyOf<T>() where T : SqlExpression
            {
                return ContainsAnyOf<T>(expression => true);
            }
        }
    }
}
