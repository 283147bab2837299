/*
 * Turns ANTLR parse nodes and tokens into finding models that pair source text with its character
 * interval, for the semantic SQL injection rules.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic
{
    using LanlaTra.Antlr;
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
    using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;

    using global::Antlr4.Runtime;

    public static class SemanticSqlExtensions
    {
        /// <summary>
        /// Takes its text from GetTextWithIgnoredChannels, so it can differ from context.GetText().
        /// </summary>
        public static FindingContext GetFindingContext(this ParserRuleContext context) => new FindingContext(
            context.GetTextWithIgnoredChannels(),
            new FindingInterval(context.GetNodeInterval()));

        /// <summary>
        /// Uses the raw token text for both Value and context; ANTLR's StopIndex is inclusive, so a
        /// token "id" starting at 5 spans 5 to 6.
        /// </summary>
        public static IdentifierConstantSqlExpression GetIdentifierConstantSqlExpression(this IToken token) => new IdentifierConstantSqlExpression
        {
            Value = token.Text,
            Context = new FindingContext(
                token.Text,
                new FindingInterval(
                    token.StartIndex,
                    token.StopIndex)),
        };
    }
}
