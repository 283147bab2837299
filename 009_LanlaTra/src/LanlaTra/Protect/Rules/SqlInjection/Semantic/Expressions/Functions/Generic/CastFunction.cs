/*
 * Folds CAST(value AS type) into a constant when argument 0 reduces to a constant value and
 * argument 1 reduces to a data-type constant. If either check fails, or TryReduce has no rule for
 * that value and type pair, the base reduction runs instead.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
	/// <summary>
	/// Represents the "CAST" function.
	/// </summary>
	public class CastFunction : BaseConvertFunction
    {
        #region FunctionSqlExpression Members

        /// <inheritdoc />
        public override string FunctionName { get; set; } = "CAST";

        /// <inheritdoc />
        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (!parameters.TryGetReduced<ConstantSqlExpression>(0, out var inputExpression))
            {
                return base.Reduce(parameters);
            }

            if (!parameters.TryGetReduced<DataTypeConstantSqlExpression>(1, out var dataTypeExpression))
            {
                return base.Reduce(parameters);
            }

            // CAST has no style argument, so style 0 applies. For example, the string 'AB' cast to
            // VARBINARY becomes the hex literal 0X4142, built from its UTF-8 bytes.
            if (TryReduce(dataTypeExpression, inputExpression, out var castExpression))
            {
                return castExpression;
            }

            return base.Reduce(parameters);
        }

        #endregion
    }
}
