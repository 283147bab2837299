/*
 * Reduces a named SQL condition by reducing each child expression into a ConditionParameters
 * snapshot, then passing that snapshot to an overridable Reduce(parameters) hook. Unless a
 * subclass overrides the hook, the result is UnknownSqlExpression. The result gets this
 * condition's Context, so a finding points at the whole condition rather than at one argument. No
 * check for unknown arguments runs before the hook, so subclasses must consult ContainsUnknowns
 * themselves.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions
{
    public class ConditionSqlExpression : ContainerSqlExpression
    {
        public virtual string ConditionName { get; set; }

        public override SqlExpression Reduce()
        {
            // Children are reduced here once, in their original order, and the hook sees only
            // these reduced forms.
            var parameters = new ConditionParameters(Expressions);
            var reduced = Reduce(parameters);

            reduced.Context = Context;
            return reduced;
        }

        /// <summary>
        /// This default applies to conditions with no specific semantics. The unknown result makes
        /// enclosing functions and comparisons unknown as well.
        /// </summary>
        protected virtual SqlExpression Reduce(ConditionParameters parameters)
        {
            return new UnknownSqlExpression();
        }


        public override string ToString()
        {
            // Renders ConditionName(arg1, arg2) from the children's own ToString, not from their
            // reduced forms.
            return ConditionName + "(" + string.Join(", ", Expressions.Select(x => x.ToString()).ToArray()) + ")";
        }

        protected class ConditionParameters
        {
            private readonly IList<SqlExpression> _parameters;

            public bool ContainsUnknowns { get; }
            public int Count => _parameters.Count;

            public ConditionParameters(IList<SqlExpression> expressions)
            {
                _parameters = new List<SqlExpression>(expressions.Count);
                ContainsUnknowns = false;

                // Reduced children keep the same indexes as the originals. ContainsUnknowns
                // becomes true if any one child reduces to UnknownSqlExpression, and it stays
                // false for an empty list.
                for (int i = 0; i < expressions.Count; i++)
                {
                    var reduced = expressions[i].Reduce();
                    _parameters.Add(reduced);

                    if (reduced is UnknownSqlExpression)
                    {
                        ContainsUnknowns = true;
                    }
                }
            }

            /// <summary>
            /// Returns false with a null out value when the index is negative or past the end, or
            /// when the reduced child is not a T. For example, index 2 on two parameters gives
            /// false.
            /// </summary>
            public bool TryGetReduced<T>(int index, out T expression) where T : SqlExpression
            {
                expression = null;
                if (index >= 0 && index < _parameters.Count && _parameters[index] is T castExpression)
                {
                    expression = castExpression;
                }

                return expression != null;
            }

            /// <summary>
            /// Runtime-type variant of the generic lookup. Subclasses of searchType also match.
            /// </summary>
            public bool TryGetReduced(int index, System.Type searchType, out SqlExpression expression)
            {
                expression = null;
                if (index >= 0 && index < _parameters.Count && searchType.IsInstanceOfType(_parameters[index]))
                {
                    expression = _parameters[index];
                }

                return expression != null;
            }

            /// <summary>
            /// Check varying expressions against a condition to see if any of them are true.
            /// </summary>
            /// <typeparam name="T">Expression type.</typeparam>
            /// <param name="predicate">Function to compare with.</param>
            /// <returns>Returns true if any comparison succeeds.</returns>
            public bool ContainsAnyOf<T>(System.Func<T, bool> predicate) where T : SqlExpression
            {
                for (int i = 0; i < _parameters.Count; i++)
                {
                    if (_parameters[i] is T castExpression && predicate(castExpression))
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Check if an expression is the same type as another.
            /// </summary>
            /// <typeparam name="T">Type being compared with.</typeparam>
            public bool ContainsAnyOf<T>() where T : SqlExpression
            {
                // An always-true predicate turns the scan into a pure type test. It is true as
                // soon as one reduced parameter is a T, and false when there are no parameters.
                return ContainsAnyOf<T>(expr => true);
            }
        }
    }
}
