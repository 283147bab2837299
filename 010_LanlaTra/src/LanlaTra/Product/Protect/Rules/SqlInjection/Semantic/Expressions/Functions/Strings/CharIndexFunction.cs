using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using System;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class CharIndexFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "CHARINDEX";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Takes two or three arguments: the search string, the target string and an optional
            // start position.
            if (parameters.Count >= 2 && parameters.Count <= 3)
            {
                if (parameters.TryGetReduced(0, out StringConstantSqlExpression search) &&
                    parameters.TryGetReduced(1, out StringConstantSqlExpression target))
                {
                    // With no start position the search begins at offset 0 of the target.
                    var position = 0;
                    var searchValue = search.Value;
                    var targetValue = target.Value;

                    // A third argument that is not a number constant is ignored, and the search
                    // starts at offset 0.
                    if (parameters.TryGetReduced(2, out NumberConstantSqlExpression startAt))
                    {
                        // The start value is a one-based position; 0 also starts at the beginning. A
                        // start past the target length gives an unknown expression.
                        var startAtValue = Math.Truncate(startAt.CoerceToDecimal());

                        if (startAtValue < 0)
                        {
                            return new UnknownSqlExpression();
                        }
                        else if (startAtValue <= targetValue.Length)
                        {
                            position = Math.Max((int)startAtValue - 1, 0);
                        }
                        else
                        {
                            return new UnknownSqlExpression();
                        }
                    }

                    // The index is counted from the target start and made 1-based, and a miss gives
                    // 0. For example, "b" in "abc" gives 2. An empty search string matches at once.
                    var index = 1 + targetValue.IndexOf(searchValue, position, StringComparison.OrdinalIgnoreCase);

                    return new IntegerConstantSqlExpression { Value = index };
                }
            }

            return base.Reduce(parameters);
        }
    }
}
