using System.Linq;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Conditions;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.FlowControls
{
    /// <summary>
    /// https://msdn.microsoft.com/en-us/library/ms181765.aspx
    /// </summary>
    public class CaseControl : ControlFlowExpression
    {
        public override string ControlName { get; set; } = "CASE";

        /// <summary>
        /// Handles both forms: simple CASE input WHEN value THEN result, and searched CASE WHEN
        /// condition THEN result. The last parameter may be an ELSE value.
        /// </summary>
        protected override SqlExpression Reduce(ControlParameters parameters)
        {
            // The simple form needs an input plus at least one WHEN.
            if (parameters.Count >= 2)
            {
                // A constant first parameter marks the simple form; a WHEN first parameter fails
                // this cast and is handled below.
                if (parameters.TryGetReduced(0, out ConstantSqlExpression inputExpression))
                {
                    // There is a 1st parameter and there is at least 1 parameter left
                    int index = 1;
                    do
                    {
                        // Parameters that are not WHEN pairs, such as an ELSE value, are skipped
                        // here.
                        if (parameters.TryGetReducedWhen(index, out SqlExpression test, out SqlExpression result))
                        {
                            if (test is ConstantSqlExpression constantTest)
                            {
                                // The first matching WHEN wins, as in SQL, so order of the
                                // branches matters.
                                if (Test(inputExpression, constantTest)) return result;
                            }
                            else if (test is UnknownSqlExpression)
                            {
                                // The when test is unknown, we can't reduce nor reduce the whole case expression
                                return base.Reduce(parameters);
                            }
                        }
                        index++;
                    } while (index < parameters.Count);
                    // If the last parameter is constant and there are at least 3 parameters, it is the else result
                    if (parameters.Count >= 3)
                    {
                        // With only input and one WHEN there is no room for an ELSE, hence the
                        // count of at least three.
                        if (parameters.TryGetReduced(parameters.Count - 1, out ConstantSqlExpression constant)) return constant;
                        // An ELSE value that is not constant makes the whole case expression unknown
                        if (!parameters.TryGetReduced(parameters.Count - 1, out WhenControl _)) return base.Reduce(parameters);
                    }
                    // Otherwise, we return null
                    return new NullConstantSqlExpression();
                }
            }
            // With a WHEN first, even a single parameter is a complete searched CASE.
            if (parameters.Count >= 1)
            {
                // There is no 1st parameter, first parameter is a condition
                if (parameters.TryGetReduced(0, out WhenControl _))
                {
                    // We handle a correct case statement WHEN {condition} {value}... [ELSE {default value}] END
                    int index = 0;
                    do
                    {
                        if (parameters.TryGetReducedWhen(index, out SqlExpression test, out SqlExpression result))
                        {
                            // Only a boolean constant can select a branch; other constant tests
                            // are passed over.
                            if (test is BooleanConstantSqlExpression booleanTest)
                            {
                                if (booleanTest.Value) return result;
                            }
                            else if (test is UnknownSqlExpression)
                            {
                                // The when test is unknown, we can't reduce nor reduce the whole case expression
                                return base.Reduce(parameters);
                            }
                        }
                        index++;
                    } while (index < parameters.Count);
                    // If the last parameter is constant and there are at least 2 parameters, it is the else result
                    if (parameters.Count >= 2)
                    {
                        // Here two parameters suffice, since there is no input parameter before
                        // the WHENs.
                        if (parameters.TryGetReduced(parameters.Count - 1, out ConstantSqlExpression constant)) return constant;
                        // An ELSE value that is not constant makes the whole case expression unknown
                        if (!parameters.TryGetReduced(parameters.Count - 1, out WhenControl _)) return base.Reduce(parameters);
                    }
                    // Otherwise, we return null
                    return new NullConstantSqlExpression();
                }
            }
            return base.Reduce(parameters);
        }

        /// <summary>
        /// Each helper returns null when it does not apply, so the chain tries null, number,
        /// string, boolean, then any constant as text, and defaults to no match.
        /// </summary>
        private bool Test(ConstantSqlExpression left, ConstantSqlExpression right)
            => TestNull(left, right) ?? TestNumber(left, right) ?? TestString(left, right) ?? TestBoolean(left, right) ?? TestAnyOtherType(left, right) ?? false;

        /// <summary>
        /// As in SQL, a NULL never equals anything, including another NULL, so that branch is never
        /// taken.
        /// </summary>
        private bool? TestNull(SqlExpression left, SqlExpression right) => (left is NullConstantSqlExpression || right is NullConstantSqlExpression) ? false : (bool?)null;

        /// <summary>
        /// Numbers compare by decimal value, so 1 and 1.0 match.
        /// </summary>
        private bool? TestNumber(SqlExpression left, SqlExpression right) => ((left is NumberConstantSqlExpression numberLeft) && (right is NumberConstantSqlExpression numberRight))
          ? numberLeft.CoerceToDecimal() == numberRight.CoerceToDecimal()
          : (bool?)null;

        /// <summary>
        /// String matching ignores case, for example 'abc' matches 'ABC'.
        /// </summary>
        private bool? TestString(SqlExpression left, SqlExpression right) => ((left is StringConstantSqlExpression stringLeft) && (right is StringConstantSqlExpression stringRight))
          ? stringLeft.Value.Equals(stringRight.Value, System.StringComparison.OrdinalIgnoreCase)
          : (bool?)null;

        private bool? TestBoolean(SqlExpression left, SqlExpression right) => ((left is BooleanConstantSqlExpression booleanLeft) && (right is BooleanConstantSqlExpression booleanRight))
          ? booleanLeft.Value == booleanRight.Value
          : (bool?)null;

        /// <summary>
        /// Mixed types compare by their text, so the number 5 matches the string '5'.
        /// </summary>
        private bool? TestAnyOtherType(SqlExpression left, SqlExpression right) => ((left is ConstantSqlExpression constantLeft) && (right is ConstantSqlExpression constantRight))
          ? constantLeft.GetStringValue().Equals(constantRight.GetStringValue(), System.StringComparison.OrdinalIgnoreCase)
          : (bool?)null;

        public override string ToString() => "CASE(" + string.Join(", ", Expressions.Select(expression => expression.Context.Text).ToArray()) + ")";
    }
}
