/*
 * Reduces a SQL function call by reducing its arguments into FunctionParameters and delegating to
 * an overridable Reduce(parameters). The subclass is consulted only when no argument reduced to
 * UnknownSqlExpression; otherwise the call becomes unknown. The public Reduce is sealed, so every
 * function subclass passes through this check and gets this call's Context set on its result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions
{
    public abstract class FunctionSqlExpression : ContainerSqlExpression
    {
        public virtual string FunctionName { get; set; }

        public sealed override SqlExpression Reduce()
        {
            IList<SqlExpression> parameters = Expressions;

            // Special case to mop up multi-nested sql function expressions, 
            // e.g. in the 'convert' function
            if (Expressions.Count == 1 &&
                Expressions.Single() is ContainerSqlExpression container &&
                container.GetType() == typeof(ContainerSqlExpression))
            {
                parameters = container.Expressions;
            }
            
            var conditionParameters = new FunctionParameters(parameters);
            var reduced = conditionParameters.ContainsUnknowns
                ? new UnknownSqlExpression()
                : Reduce(conditionParameters);

            reduced.Context = Context;
            return reduced;
        }

        /// <summary>
        /// This default applies to functions without evaluation logic, and it is reached only when
        /// every argument reduced to something known.
        /// </summary>
        protected virtual SqlExpression Reduce(FunctionParameters parameters)
        {
            return new UnknownSqlExpression();
        }

        public override string ToString()
        {
            // Prints the unflattened children, so the output can differ from the parameters used
            // by Reduce.
            var parameterString = string.Join(", ", Expressions.Select(x => x.ToString()).ToArray());
            return $"{FunctionName}({parameterString})";
        }

        /// <summary>
        /// Enumerable snapshot of the reduced arguments, indexed like the list it was built from.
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
                    var reduced = expressions[i].Reduce();
                    _parameters.Add(reduced);

                    if (reduced is UnknownSqlExpression)
                    {
                        ContainsUnknowns = true;
                    }
                }
            }

            public bool TryGetReduced<T>(int index, out T expression) where T : SqlExpression
            {
                expression = null;
                if (index >= 0 && index < _parameters.Count && _parameters[index] is T castExpression)
                {
                    expression = castExpression;
                }
                return expression != null;
            }
            
            #region pedantic code

            public IEnumerator<SqlExpression> GetEnumerator()
            {
                return _parameters.GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            #endregion
        }
    }
}
