/*
 * Folds a CHARINDEX call whose first two arguments are string constants into the 1-based position
 * of the first string within the second, compared ordinally and ignoring case. An optional numeric
 * third argument sets the start position. A start beyond the searched string's length, or below
 * zero, makes the result unknown.
 */
using System;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class CharIndexFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "CHARINDEX";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count >= 2 &&
                parameters.Count <= 3 &&
                parameters.TryGetReduced<StringConstantSqlExpression>(0, out StringConstantSqlExpression findInput) &&
                parameters.TryGetReduced<StringConstantSqlExpression>(1, out StringConstantSqlExpression searchInput))
            {
                string findStr = findInput.Value;
                string searchStr = searchInput.Value;

                int offset = 0;

                if (parameters.TryGetReduced<NumberConstantSqlExpression>(2, out NumberConstantSqlExpression offsetInput))
                {
                    var coerced = Math.Truncate(offsetInput.CoerceToDecimal());
                    if (coerced > searchStr.Length  || coerced < 0)
                    {
                        return new UnknownSqlExpression();
                    }

                    // The 1-based start becomes a 0-based index, and both 0 and 1 map to index 0,
                    // so a start of 0 searches from the beginning.
                    offset = Math.Max((int)coerced - 1, 0);
                }

                // The match is counted from the string start, not from the offset; 'b' in 'abcb'
                // from start 3 gives 4.
                int ret = 1 + searchStr.IndexOf(findStr, offset, StringComparison.OrdinalIgnoreCase);
                
                // When nothing matches, IndexOf gives -1, so the folded result is 0.
                return new IntegerConstantSqlExpression
                {
                    Value = ret
                };
            }

            return base.Reduce(parameters);
        }
    }
}
