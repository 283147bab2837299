/*
 * Extension helpers that turn ANTLR parser contexts and tokens into finding contexts, pairing the
 * matched text with its character interval in the input.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using LanlaTra.Antlr;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic
{
    public static class SemanticSqlExtensions
    {
        public static FindingContext GetFindingContext(this ParserRuleContext context)
        {
            return new FindingContext(context.GetTextWithIgnoredChannels(),
                new FindingInterval(context.GetNodeInterval()));
        }

        /// <summary>
        /// The token's text serves as both Value and context text, and its StartIndex and StopIndex
        /// form the interval; in ANTLR both of these are inclusive.
        /// </summary>
        public static IdentifierConstantSqlExpression GetIdentifierConstantSqlExpression(this IToken token)
        {
            return new IdentifierConstantSqlExpression
            {
                Value = token.Text,
                Context = new FindingContext(token.Text, new FindingInterval(token.StartIndex, token.StopIndex))
            };
        }
    }
}
