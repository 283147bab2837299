/*
 * Turns T-SQL identifier tokens into bare names by removing double-quote or square-bracket
 * delimiters, returning null for missing input.
 */
using System;
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using Telrario.Antlr.Grammars.TSql;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss.Dialects.TSql
{
    public static class TSqlNormalizationHelper
    {

        /// <summary>
        /// Checks plain, double-quoted and bracketed identifier tokens in that order; "[Users]" and
        /// "\"Users\"" both give Users, and an id holding none of these gives null.
        /// </summary>
        public static string GetIdText(TSqlParser.IdContext context)
        {
            if(context is null)
            {
                return null;
            }

            if (context.ID() != null)
            {
                return context.ID().GetText();
            }

            if (context.DOUBLE_QUOTE_ID() != null)
            {
                string id = context.DOUBLE_QUOTE_ID().GetText();
                // Drops only the first and last character; inner text, including doubled
                // delimiters, is left unchanged.
                return id.Substring(1, id.Length - 2);
            }

            if (context.SQUARE_BRACKET_ID() != null)
            {
                string id = context.SQUARE_BRACKET_ID().GetText();
                return id.Substring(1, id.Length - 2);
            }

            return null;
        }

        /// <summary>
        /// For a raw terminal node the delimiters are recognised from the text itself: text that
        /// starts and ends with a quote or bracket pair loses both ends, and anything else comes
        /// back unchanged.
        /// </summary>
        public static string GetIdText(ITerminalNode context)
        {
            if(context is null)
            {
                return null;
            }

            string id = context.GetText();
            if (id.StartsWith("\"") && id.EndsWith("\""))
            {
                return id.Substring(1, id.Length - 2);
            }

            if (id.StartsWith("[") && id.EndsWith("]"))
            {
                return id.Substring(1, id.Length - 2);
            }

            return id;
        }
    }
}
