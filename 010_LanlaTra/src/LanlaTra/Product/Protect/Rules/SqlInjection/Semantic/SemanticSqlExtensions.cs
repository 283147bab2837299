/*
 * Helpers that turn ANTLR rule contexts and single tokens into FindingContext values, pairing
 * source text with its position interval.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;
using LanlaTra.Product.Shared.Antlr;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic
{
    public static class SemanticSqlExtensions
    {
        public static FindingContext GetFindingContext(this ParserRuleContext context)
            => new FindingContext(context.GetTextWithIgnoredChannels(), new FindingInterval(context.GetNodeInterval()));

        /// <summary>
        /// The token text serves as both Value and context text. The interval uses ANTLR character
        /// indexes with an inclusive StopIndex, so "users" starting at 14 spans 14..18.
        /// </summary>
        public static Expressions.Constants.IdentifierConstantSqlExpression GetIdentifierConstantSqlExpression(this IToken token)
            => new Expressions.Constants.IdentifierConstantSqlExpression
            {
                Value = token.Text,
                Context = new FindingContext(token.Text, new FindingInterval(token.StartIndex, token.StopIndex))
            };
    }
}
