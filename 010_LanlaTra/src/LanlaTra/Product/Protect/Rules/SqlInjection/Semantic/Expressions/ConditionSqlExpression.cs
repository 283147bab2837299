/*
 * Represents a named SQL condition whose children are reduced before the condition itself is
 * evaluated. Reduce wraps the children in ConditionParameters, whose constructor calls Reduce on
 * each child in order and records whether any came back unknown. The protected Reduce overload
 * then turns those reduced values into a result, and the outer Reduce copies this node's Context
 * onto it.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions
{
    /// <summary>
    /// Expression for a SQL condition.
    /// </summary>
    public class ConditionSqlExpression : ContainerSqlExpression
    {
        public virtual string ConditionName { get; set; }

        /// <summary>
        /// Unknown children do not short-circuit here; the overload still receives them and can
        /// check ContainsUnknowns itself.
        /// </summary>
        public override SqlExpression Reduce()
        {
            ConditionParameters condParameters = new ConditionParameters(Expressions);
            SqlExpression reducedExpression = Reduce(condParameters);
            reducedExpression.Context = Context;
            return reducedExpression;
        }

        protected virtual SqlExpression Reduce(ConditionParameters parameters)
        {
            // Conditions without an override always reduce to an unknown value.
            return new UnknownSqlExpression();
        }

        public override string ToString()
        {
            // Prints the unreduced children, so a condition named EQ with constant children whose
            // text is 1 and 2 prints as EQ(<1>, <2>).
            return ConditionName + "(" + string.Join(", ", Expressions.Select(x => x.ToString()).ToArray()) + ")";
        }

#pragma warning disable SA1201 // Elements must appear in the correct order
        /// <summary>
        /// Snapshot of the reduced children, built once in the constructor; the list is not changed
        /// afterwards.
        /// </summary>
        protected class ConditionParameters
        {
            public bool ContainsUnknowns { get; }
            public int Count => _parameters.Count;

            public ConditionParameters(IList<SqlExpression> expressions)
            {
                _parameters = new List<SqlExpression>(expressions.Count);

                ContainsUnknowns = false;

                for (int i = 0; i < expressions.Count; i++)
                {
                    SqlExpression expression = expressions[i].Reduce();

                    _parameters.Add(expression);

                    bool isUnknown = expression is UnknownSqlExpression; // Faster than .GetType() == typeof(...)
                    if (isUnknown)
                    {
                        ContainsUnknowns = true;
                    }
                }
            }

            /// <summary>
            /// Succeeds only when the index is in range and the reduced child there is a T; with
            /// two parameters, index 2 or a child of another type yields false and a null
            /// expression.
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

            /// <summary>
            /// Same check as the generic form for a type known only at run time; IsInstanceOfType
            /// means subclasses also match.
            /// </summary>
            public bool TryGetReduced(int index, System.Type searchType, out SqlExpression expression)
            {
                expression = null;
                if (index < 0 || index >= _parameters.Count)
                {
                    return false;
                }

                if (searchType.IsInstanceOfType(_parameters[index]))
                {
                    expression = _parameters[index];
                }

                return expression != null;
            }

            /// <summary>
            /// Scans in order, skips children that are not T, and stops at the first one that
            /// satisfies the predicate; with no parameters the result is false.
            /// </summary>
            public bool ContainsAnyOf<T>(System.Func<T, bool> predicate)
                where T : SqlExpression
            {
                for (int i = 0; i < _parameters.Count; i++)
                {
                    T expression = _parameters[i] as T;
                    if (expression == null)
                    {
                        continue;
                    }

                    bool meetsCriteria = predicate(expression);
                    if (meetsCriteria)
                    {
                        return true;
                    }
                }

                return false;
            }

            public bool ContainsAnyOf<T>()
                where T : SqlExpression
            {
                return ContainsAnyOf<T>(expression => true);
            }

            private readonly IList<SqlExpression> _parameters;
        }
#pragma warning restore SA1201 // Elements must appear in the correct order
    }
}
