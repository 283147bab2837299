/*
 * Folds QUOTENAME into a delimited string constant. It takes a constant string and an optional
 * constant quote character. Reduce picks the quote and looks it up in Delimiters, and the lambda
 * it finds calls Surround to wrap the value and double each inner closing delimiter. An unknown
 * quote, or a first argument that is not a string constant, is left to the base reduction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;

//https://docs.microsoft.com/en-us/sql/t-sql/functions/quotename-transact-sql
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class QuoteNameFunction : FunctionSqlExpression
    {
        private string name = "QUOTENAME";

        public override string FunctionName { get => this.name; set => this.name = value; }

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            const int minimumParameterCount = 1;
            const int maximumParameterCount = 2;

            if (parameters.Count >= minimumParameterCount && 
                parameters.Count <= maximumParameterCount &&
                parameters.TryGetReduced(0, out StringConstantSqlExpression reducedValue))
            {
                var value = reducedValue.Value;

                // The default quote is "]", which means square brackets. A second argument that is
                // not a string constant also keeps this default.
                var quote = "]";
                if (parameters.TryGetReduced(1, out StringConstantSqlExpression reducedQuote))
                {
                    quote = reducedQuote.Value;
                }
                // Only the first character of a longer quote is used, so "[x" acts as "[". An
                // empty quote fails the lookup below and falls back to the base reduction.
                if (quote.Length > 1)
                {
                    quote = quote.Substring(0, 1);
                }

                if (QuoteNameFunction.Delimiters.TryGetValue(quote, out Func<string, string> surround))
                {
                    var result = surround(value);
                    return new StringConstantSqlExpression() { Value = result };
                }
            }

            return base.Reduce(parameters);
        }

        /// <summary>
        /// Doubles every occurrence of the closing delimiter inside the value, so with brackets
        /// "a]b" becomes "[a]]b]".
        /// </summary>
        private static string Surround(string value, string begin, string end, string find)
        {
            return begin + value.Replace(find, find + find) + end;
        }

        /// <summary>
        /// Both the opening and the closing form of each pair map to the same wrapper, so "(" and
        /// ")" give identical results.
        /// </summary>
        private static readonly Dictionary<string, Func<string, string>> Delimiters = new Dictionary<string, Func<string, string>>()
        {
            { "[", (v) => QuoteNameFunction.Surround(v, "[", "]", "]") },
            { "]", (v) => QuoteNameFunction.Surround(v, "[", "]", "]") },
            { "'", (v) => QuoteNameFunction.Surround(v, "'", "'", "'") },
            { "\"", (v) => QuoteNameFunction.Surround(v, "\"", "\"", "\"") },
            { "(", (v) => QuoteNameFunction.Surround(v, "(", ")", ")") },
            { ")", (v) => QuoteNameFunction.Surround(v, "(", ")", ")") },
            { "<", (v) => QuoteNameFunction.Surround(v, "<", ">", ">") },
            { ">", (v) => QuoteNameFunction.Surround(v, "<", ">", ">") },
            { "{", (v) => QuoteNameFunction.Surround(v, "{", "}", "}") },
            { "}", (v) => QuoteNameFunction.Surround(v, "{", "}", "}") },
            { "`", (v) => QuoteNameFunction.Surround(v, "`", "`", "`") },
        };
    }
}
