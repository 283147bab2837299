using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions
{
    public abstract class FunctionSqlExpression : ContainerSqlExpression
    {
        /// <summary>
        /// Gets or sets the function name.
        /// </summary>
        public virtual string FunctionName { get; set; }

        /// <summary>
        /// Sealed so every subclass gets the unwrapping and the unknown short-circuit below.
        /// Subclasses only supply Reduce(FunctionParameters).
        /// </summary>
        public sealed override SqlExpression Reduce()
        {
            //
            // If a function has just one container of subexpressions, drop the container, and use
            // its parameters instead, this covers cases like F(Euro(1000)), which ANTLR initially structures as:
            // Expression
            // \
            //  - Function
            //    \
            //     - Expression
            //       \
            //        - Function
            //          \
            //          - Expression
            //          - Expression
            //
            // Instead of fixing the parsing part perfectly (which probably doesn't worth the effort), it seems
            // more simple to unwrap the expression parameters in function parameters like:
            // Expression
            // \
            //   - Function
            //     \
            //     - Expression
            //     - Expression
            //
            IList<SqlExpression> expressions = Expressions;
            if (Expressions.Count == 1)
            {
                ContainerSqlExpression container = Expressions.Single() as ContainerSqlExpression;
                // Only a plain ContainerSqlExpression is unwrapped. Subclasses such as functions
                // or conditions stay as a single argument.
                if (container != null && container.GetType() == typeof(ContainerSqlExpression))
                {
                    expressions = container.Expressions;
                }
            }

            var parameters = new FunctionParameters(expressions);
            // When any argument is Unknown, the result is Unknown and the subclass reduce is never
            // called, so subclasses can assume all arguments are reduced to known values.
            var reduced = parameters.ContainsUnknowns ? new UnknownSqlExpression() : Reduce(parameters);
            // The result takes the function's own Context, so errors and output refer to the whole
            // call.
            reduced.Context = Context;
            return reduced;
        }

        protected virtual SqlExpression Reduce(FunctionParameters parameters)
        {
            return new UnknownSqlExpression();
        }

        public override string ToString()
        {
            string expression = string.Join(", ", Expressions.Select(x => x.ToString()).ToArray());
            return FunctionName + "(" + expression + ")";
        }

        /// <summary>
        /// Holds the reduced arguments in order. Enumerating them yields those reduced forms.
        /// </summary>
        protected class FunctionParameters : IEnumerable<SqlExpression>
        {
            private readonly IList<SqlExpression> _parameters;

            public bool ContainsUnknowns { get; }
            public int Count => _parameters.Count;

            public FunctionParameters(IList<SqlExpression> expressions)
            {
                _parameters = new List<SqlExpression>();
                for (int i = 0; i < expressions.Count; i++)
                {
                    var reduced = expressions[i].Reduce();
                    if (reduced is UnknownSqlExpression) ContainsUnknowns = true;
                    _parameters.Add(reduced);
                }
            }

            /// <summary>
            /// Returns false when the index is out of range or the argument is not of type T.
            /// </summary>
            public bool TryGetReduced<T>(int index, out T expression) where T : SqlExpression
            {
                expression = null;

                if (index >= 0 && index < _parameters.Count)
                {
                    var value = _parameters[index] as T;
                    if (value != null)
                    {
                        expression = value;
                    }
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
    }
}
