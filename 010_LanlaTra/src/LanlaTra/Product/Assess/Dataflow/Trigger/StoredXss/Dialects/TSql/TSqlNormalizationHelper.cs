/*
 * Turns T-SQL identifier tokens into bare names by removing the delimiters of quoted and bracketed
 * identifiers, so [Users], "Users" and Users all give Users; a null input gives null.
 */
using Antlr4.Runtime.Tree;
using Telrario.Antlr.Grammars.TSql;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss.Dialects.TSql
{
    /// <summary>
    /// Normalization helper methods for TSQL parsing.
    /// </summary>
    public static class TSqlNormalizationHelper
    {
        /// <summary>
        /// Checks the plain, double-quoted and square-bracketed token kinds in that order and
        /// returns null for any other form of id; the delimited forms lose their first and last
        /// characters.
        /// </summary>
        public static string GetIdText(this TSqlParser.IdContext context)
        {
            if (context == null)
            {
                return null;
            }

            if (context.ID() is ITerminalNode identifierNode)
            {
                return context.ID().GetText();
            }

            if (context.DOUBLE_QUOTE_ID() is ITerminalNode idNode)
            {
                var text = context.DOUBLE_QUOTE_ID().GetText();
                return text.Substring(1, text.Length - 2);
            }

            if (context.SQUARE_BRACKET_ID() != null)
            {
                var text = context.SQUARE_BRACKET_ID().GetText();

                return text.Substring(1, text.Length - 2);
            }

            return null;
        }

        /// <summary>
        /// Works on raw token text rather than token kind: text that both starts and ends with a
        /// double quote, or with square brackets, loses those two characters, and any other text is
        /// returned unchanged.
        /// </summary>
        public static string GetIdText(this ITerminalNode context)
        {
            if (context == null)
            {
                return null;
            }

            var text = context.GetText();

            if (text.StartsWith("\"") && text.EndsWith("\""))
            {
                return text.Substring(1, text.Length - 2);
            }

            if (text.StartsWith("[") && text.EndsWith("]"))
            {
                return text.Substring(1, text.Length - 2);
            }

            return text;
        }
    }
}
