namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
    using System;

    public class CharIndexFunction : FunctionSqlExpression
    {
        private string functionName = "CHARINDEX";
        public override string FunctionName
        {
            get
            {
                return this.functionName;
            }
            set
            {
                this.functionName = value;
            }
        }

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            // Only two or three arguments reduce, with the first two as string constants; other
            // shapes go to the base reduction.
            if (parameters.Count >= 2)
            {
                if (parameters.Count <= 3)
                {
                    if (parameters.TryGetReduced(0, out StringConstantSqlExpression wanted) == true)
                    {
                        if (parameters.TryGetReduced(1, out StringConstantSqlExpression target) == true)
                        {
                            string wantedStr = wanted.Value;
                            string targetStr = target.Value;
                            int startIndex = 0;
                            // A third argument is used only when it reduces to a number; otherwise
                            // the search starts at the beginning.
                            if (parameters.TryGetReduced(2, out NumberConstantSqlExpression startIndexParam) == true)
                            {
                                // The start value is truncated and converted from the SQL one-based
                                // position; 0 also starts at the beginning.
                                decimal intStartIndex = Math.Truncate(startIndexParam.CoerceToDecimal());
                                // A start past the end of the target, or below zero, is left
                                // unknown rather than reduced.
                                if (intStartIndex <= targetStr.Length)
                                {
                                    if (intStartIndex >= 0)
                                    {
                                        startIndex = Math.Max((int)intStartIndex - 1, 0);
                                    }
                                    else
                                    {
                                        return new UnknownSqlExpression();
                                    }
                                }
                                else
                                {
                                    // https://docs.microsoft.com/en-us/sql/t-sql/functions/charindex-transact-sql?view=sql-server-ver15
                                    // Returns 0 if the substring is not found in the target string or if the
                                    // start position is invalid (start is less than 1 or greater than the length of target).
                                    return new UnknownSqlExpression();
                                }
                            }

                            // The search ignores case, and IndexOf's -1 for no match becomes 0,
                            // while a match at offset 0 becomes 1. Searching 'b' in 'abc' gives 2.
                            // A match found after a start offset is counted from the start of the
                            // target.
                            int res = 1 + targetStr.IndexOf(wantedStr, startIndex, StringComparison.OrdinalIgnoreCase);

                            return new IntegerConstantSqlExpression()
                            {
                                Value = res,
                            };
                        }
                    }
                }
            }

            return base.Reduce(parameters);
        }
    }
}
