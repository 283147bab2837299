/*
 * Folds QUOTENAME(string [, quote]) into the quoted string when the text argument is a string
 * constant. A static table maps each accepted quote character, in its opening or closing form, to
 * a delimiter pair and to the closing character that is doubled inside the text. A quote character
 * not in the table leaves the call unreduced.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using System;
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class QuoteNameFunction : FunctionSqlExpression
    {

        /// <summary>
        /// Both halves of a bracket pair map to the same quoting, so '(' and ')' each wrap the text
        /// in parentheses and double any ')'.
        /// </summary>
        private static readonly Dictionary<string, Func<string, string>> Quoters = new Dictionary<string, Func<string, string>>()
        {
            {  "[",  (s) => Quote(s, "[", "]", "]") },
            {  "]",  (s) => Quote(s, "[", "]", "]") },
            {  "'",  (s) => Quote(s, "'", "'", "'") },
            {  "\"", (s) => Quote(s, "\"", "\"", "\"") },
            {  "(",  (s) => Quote(s, "(", ")", ")") },
            {  ")",  (s) => Quote(s, "(", ")", ")") },
            {  "<",  (s) => Quote(s, "<", ">", ">") },
            {  ">",  (s) => Quote(s, "<", ">", ">") },
            {  "{",  (s) => Quote(s, "{", "}", "}") },
            {  "}",  (s) => Quote(s, "{", "}", "}") },
            {  "`",  (s) => Quote(s, "`", "`", "`") },
        };

        public override string FunctionName { get; set; } = "QUOTENAME";

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            if (parameters.Count >= 1 && parameters.Count <= 2 && parameters.TryGetReduced(0, out StringConstantSqlExpression input))
            {
                string inputValue = input.Value;
                // Square brackets are the default, and they stay in place when the second argument
                // is absent or does not reduce to a string constant.
                string quoter = "]";
                if(parameters.TryGetReduced(1, out StringConstantSqlExpression quoterExpression))
                {
                    quoter = quoterExpression.Value;
                }
                // Only the first character is looked up, so '[]' acts as '['. An empty string
                // matches no key, and the call stays unreduced.
                if(quoter.Length > 1)
                {
                    quoter = quoter.Substring(0, 1);
                }

                var func = Quoters.TryGetValue(quoter, out Func<string, string> quoteFunc);
                if(func)
                {
                    string reduced = quoteFunc(inputValue);
                    return new StringConstantSqlExpression()
                    {
                        Value = reduced
                    };
                }
            }
            return base.Reduce(parameters);
        }

        private static string Quote(string input, string quoteLeft, string quoteRight, string escape)
        {
            // Doubles each occurrence of the escape character and then wraps the text, so a]b with
            // brackets becomes [a]]b].
            return quoteLeft + input.Replace(escape, escape + escape) + quoteRight;
        }
    }
}
