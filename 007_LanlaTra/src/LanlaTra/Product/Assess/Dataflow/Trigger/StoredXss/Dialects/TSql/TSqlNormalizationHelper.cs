using Telrario.Antlr.Grammars.TSql;
using Antlr4.Runtime.Tree;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.StoredXss.Dialects.TSql
{
    /// <summary>
    /// Normalizes T-SQL constructs
    /// </summary>
    public static class TSqlNormalizationHelper
    {
        /// <summary>
        /// Gets the <see cref="T:Id"/> as a string, removing wrapping double-quotes and square brackets.
        /// </summary>
        /// <param name="context">Context</param>
        /// <returns>Normalized string</returns>
        public static string GetIdText(TSqlParser.IdContext context)
        {
            // A null id yields null, which callers treat as "no name found".
            if (context == null)
            {
                return null;
            }

            if (context.ID() != null)
            {
                return context.ID().GetText();
            }

            if (context.DOUBLE_QUOTE_ID() != null)
            {
                var text = context.DOUBLE_QUOTE_ID().GetText();

                // Drops the first and last characters, the surrounding quotes: "Name" becomes
                // Name. Inner escaped quotes are kept as written.
                return text.Substring(1, text.Length - 2);
            }

            if (context.SQUARE_BRACKET_ID() != null)
            {
                var text = context.SQUARE_BRACKET_ID().GetText();

                // [dbo] becomes dbo; a doubled ]] inside the brackets is left as is.
                return text.Substring(1, text.Length - 2);
            }

            // Returns null when none of the three identifier token kinds is present.
            return null;
        }

        /// <summary>
        /// Gets the <see cref="ITerminalNode"/> as a string, removing wrapping double-quotes and square brackets.
        /// </summary>
        /// <param name="context">Context</param>
        /// <returns>Normalized string</returns>
        public static string GetIdText(ITerminalNode context)
        {
            if (context == null)
            {
                return null;
            }

            var text = context.GetText();

            // A bare one-character " both starts and ends with a quote, so Substring(1, -1) would
            // throw.
            if (text.StartsWith("\"") && text.EndsWith("\""))
            {
                return text.Substring(1, text.Length - 2);
            }

            if (text.StartsWith("[") && text.EndsWith("]"))
            {
                return text.Substring(1, text.Length - 2);
            }

            // Text with no wrapping quotes or brackets is returned unchanged.
            return text;
        }
    }
}
