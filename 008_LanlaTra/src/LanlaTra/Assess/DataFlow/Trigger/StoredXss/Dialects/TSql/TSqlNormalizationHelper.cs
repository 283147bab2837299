/*
 * Turns T-SQL identifiers into bare names by stripping double-quote or square-bracket delimiters,
 * for both parsed id contexts and raw terminal nodes; null input gives null.
 */
using System;
using Antlr4.Runtime.Tree;
using Telrario.Antlr.Grammars.TSql;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Dialects.TSql
{
    public static class TSqlNormalizationHelper
    {
        public static string GetIdText(this TSqlParser.IdContext context)
        {
            if (context == null)
            {
                return null;
            }

            // Plain identifiers have no delimiters and are returned unchanged.
            if (context.ID() != null)
            {
                return context.ID().GetText();
            }

            if (context.DOUBLE_QUOTE_ID() != null)
            {
                var doubleQuoteText = context.DOUBLE_QUOTE_ID().GetText();
                // Drops the first and last characters, so a double-quoted "Users" becomes Users
                // and [dbo] becomes dbo.
                return doubleQuoteText.Substring(1, doubleQuoteText.Length - 2);
            }

            if (context.SQUARE_BRACKET_ID() != null)
            {
                var squareBracketText = context.SQUARE_BRACKET_ID().GetText();
                return squareBracketText.Substring(1, squareBracketText.Length - 2);
            }

            return null;
        }

        public static string GetIdText(this ITerminalNode context)
        {
            if (context == null)
            {
                return null;
            }

            // This overload cannot tell token types apart, so it checks the text's first and last
            // characters instead.
            var rawText = context.GetText();

            if (rawText.StartsWith("\"") && rawText.EndsWith("\""))
            {
                return rawText.Substring(1, rawText.Length - 2);
            }

            if (rawText.StartsWith("[") && rawText.EndsWith("]")) {
                return rawText.Substring(1, rawText.Length - 2);
            }

            // Text without a matching pair of delimiters, such as Users or [x, is returned as is.
            return rawText;
        }
    }
}
