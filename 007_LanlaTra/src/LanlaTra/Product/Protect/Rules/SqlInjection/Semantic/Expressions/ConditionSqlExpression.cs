/*
 * Models a named SQL condition whose children are reduced before a subclass rule turns them into
 * one result. Reduce wraps the children in ConditionParameters, which reduces each one eagerly and
 * records whether any became unknown. It then passes that set to the protected overload. The base
 * overload always yields an unknown expression, so subclasses override it.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions
{
    public class ConditionSqlExpression : ContainerSqlExpression
    {
        public virtual string ConditionName { get; set; }

        public override SqlExpression Reduce()
        {
            // Children are reduced here, before the overload runs. Unlike the function path,
            // unknown children do not short-circuit here, so an override must check
            // ContainsUnknowns itself.
            var condition = new ConditionParameters(Expressions);
            var reduced = Reduce(condition);
            // Copies this node's context onto the result so it still refers to the original
            // condition's source text.
            reduced.Context = Context;
            return reduced;
        }

        protected virtual SqlExpression Reduce(ConditionParameters parameters)
        {
            return new UnknownSqlExpression();
        }

        public override string ToString()
        {
            var name = ConditionName;
            // A null ConditionName concatenates as empty, so the output is just "(a, b)".
            return name + "(" + string.Join(", ", Expressions.Select(x => x.ToString()).ToArray()) + ")";
        }

        protected class ConditionParameters
        {
            private readonly IList<SqlExpression> _parameters;

            public bool ContainsUnknowns { get; }
            public int Count => _parameters.Count;

            public ConditionParameters(IList<SqlExpression> expressions)
            {
                _parameters = new List<SqlExpression>(expressions.Count);
                for (int i = 0; i < expressions.Count; i++)
                {
                    var reduced = expressions[i].Reduce();
                    // Set once and never cleared, so one unknown child anywhere marks the whole
                    // set.
                    if (reduced is UnknownSqlExpression) ContainsUnknowns = true;
                    _parameters.Add(reduced);
                }
            }

            public bool TryGetReduced<T>(int index, out T expression) where T : SqlExpression
            {
                expression = null;

                // An out-of-range index, or a parameter that is not of type T, returns false with
                // a null out value; for example, index 2 when Count is 2.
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

            public bool TryGetReduced(int index, System.Type searchType, out SqlExpression expression)
            {
                expression = null;

                if (index >= 0 && index < _parameters.Count)
                {
                    // Performs the same check against a type known only at run time; subtypes of
                    // searchType also match.
                    if (searchType.IsInstanceOfType(_parameters[index]))
                    {
                        expression = _parameters[index];
                    }
                }

                return expression != null;
            }

            public bool ContainsAnyOf<T>(System.Func<T, bool> predicate) where T : SqlExpression
            {
                // Stops at the first parameter of type T that satisfies predicate; parameters of
                // other types are skipped.
                for (int i = 0; i < _parameters.Count; i++)
                {
                    var value = _parameters[i] as T;
                    if (value != null)
                    {
                        if (predicate(value))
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
