/*
 * Folds SOUNDEX of one string constant into a four-character phonetic code. GetResult uppercases
 * the input, drops non-letters and maps consonants to digit classes through GetEncodedValue. It
 * then collapses repeated codes, removes the code of the first letter and the remaining vowels,
 * and finally prefixes the first letter and pads or cuts the result to four characters.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using System;
using System.Linq;
using System.Text.RegularExpressions;

using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    //https://docs.microsoft.com/en-us/sql/t-sql/functions/soundex-transact-sql
    public class SoundExFunction : FunctionSqlExpression
    {
        private string name = "SOUNDEX";

        public override string FunctionName { get => this.name; set => this.name = value; }

        protected override SqlExpression Reduce(FunctionParameters parameters)
        {
            const int expectedParameterCount = 1;
            if (parameters.Count == expectedParameterCount &&
                parameters.TryGetReduced(0, out StringConstantSqlExpression reducedValue))
            {
                return new StringConstantSqlExpression() { Value = SoundExImplementation.GetResult(reducedValue.Value) };
            }

            return base.Reduce(parameters);
        }

        private static class SoundExImplementation
        {
            /// <summary>
            /// Returned when no A–Z letter is left after sanitizing, which includes null input.
            /// </summary>
            private const string NullValue = "0000";
            private static readonly Regex Sanitize = new Regex("[^A-Z]", RegexOptions.Compiled);
            /// <summary>
            /// Turns a digit that repeats directly, or across W and H, into a single digit. W and H
            /// elsewhere are deleted, because an unmatched group substitutes as empty. Digits
            /// separated by a vowel stay apart.
            /// </summary>
            private static readonly Regex Collapse = new Regex(@"(\d)?\1*[WH]*\1*", RegexOptions.Compiled);
            private static readonly Regex Vowels = new Regex("[AEIOUY]", RegexOptions.Compiled);

            /// <summary>
            /// Example: "Robert" becomes ROBERT, which encodes to 6O1E63. It then loses the leading
            /// 6 that belongs to R, drops the vowels to leave 163, and returns R163.
            /// </summary>
            public static string GetResult(string input)
            {
                input = Sanitize.Replace(input?.ToUpper() ?? String.Empty, String.Empty);
                if (String.IsNullOrEmpty(input))
                {
                    return NullValue;
                }

                var result = TransformInputToNumbers(input);

                result = Collapse.Replace(result, "$1");
                // The first letter is written out literally at the end, so its own code is removed
                // here to avoid counting it twice.
                if (result.Length > 0 && result[0] == GetEncodedValue(input[0]))
                {
                    result = result.Substring(1);
                }

                result = Vowels.Replace(result, String.Empty);

                // Short codes are padded with zeros and long ones are cut. "Lee" leaves nothing
                // after the L, so it gives L000.
                return $"{input[0]}{result}".PadRight(4, '0').Substring(0, 4);
            }

            private static string TransformInputToNumbers(string input)
            {
                return new string(input.ToCharArray().Select(GetEncodedValue).ToArray());
            }

            /// <summary>
            /// Letters without a digit class (vowels, Y, W and H) come back unchanged so that later
            /// steps can remove them.
            /// </summary>
            private static char GetEncodedValue(char input)
            {
                switch (input)
                {
                    case 'B':
                    case 'F':
                    case 'P':
                    case 'V':
                        return '1';
                    case 'C':
                    case 'G':
                    case 'J':
                    case 'K':
                    case 'Q':
                    case 'S':
                    case 'X':
                    case 'Z':
                        return '2';
                    case 'D':
                    case 'T':
                        return '3';
                    case 'L':
                        return '4';
                    case 'M':
                    case 'N':
                        return '5';
                    case 'R':
                        return '6';
                    default:
                        return input;
                }
            }
        }
    }
}
