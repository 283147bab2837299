/*
 * Builds finding locations from ANTLR parser output: a rule context gives its text and node
 * interval, and a single token gives an identifier expression whose value and context text are
 * both the token text.
 */
using Antlr4.Runtime;
using LanlaTra.Antlr;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic
{
    public static class SemanticSqlExtensions
    {
        public static FindingContext GetFindingContext(this ParserRuleContext context)
        {
            return new FindingContext(context.GetTextWithIgnoredChannels(), new FindingInterval(context.GetNodeInterval()));
        }

        public static IdentifierConstantSqlExpression GetIdentifierConstantSqlExpression(this IToken token)
        {
            var value = token.Text;
            // ANTLR's StopIndex is inclusive, so a three-character token starting at index 10 gets
            // the interval 10 to 12.
            var interval = new FindingInterval(token.StartIndex, token.StopIndex);
            return new IdentifierConstantSqlExpression
            {
                Value = value,
                Context = new FindingContext(value, interval)
            };
        }
    }
}
