/*
 * Helpers for ANTLR lexers and parsers. They swap the default console error listeners for logging
 * ones, recover a rule's exact source text by character interval, and render the token stream as a
 * readable string for debugging.
 */
#nullable enable
namespace LanlaTra.Product.Shared.Antlr
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    using global::Antlr4.Runtime;
    using global::Antlr4.Runtime.Misc;

    public static class AntlrExtensions
    {
        public static void ApplyTelrarioLoggingConventions(this Lexer lexer)
        {
            // Removing the listeners first drops the default console listener, so syntax errors
            // are only logged and not also printed.
            lexer.RemoveErrorListeners();
            lexer.AddErrorListener(new AntlerErrorListener<int>(lexer.GetType().Name));
        }

        public static void ApplyTelrarioLoggingConventions(this Parser parser)
        {
            parser.RemoveErrorListeners();
            parser.AddErrorListener(new AntlerErrorListener<IToken>(parser.GetType().Name));
        }

        public static string GetTextWithIgnoredChannels(this ParserRuleContext context)
        {
            var interval = context.GetNodeInterval();
            // Do not use `GetText` because this does not take blank space that was trimmed from the beginning or the end of the actually operation
            return interval.b >= interval.a - 1 && interval.a >= 0
                ? context.Start.InputStream.GetText(interval)
                : "<ERROR>";
        }

        public static Interval GetNodeInterval(this ParserRuleContext context)
        {
            var start = context.Start?.StartIndex ?? -1;

            int? stop = context.Stop?.StopIndex;

            // Without a stop token the interval collapses to the start index, so a start of 5
            // gives 5..5.
            return new Interval(start, stop ?? start);
        }

        public static string GetDebugText(this Parser parser)
        {
            var sb = new StringBuilder();

            try
            {
                foreach (var token in parser.TokenStream.GetTokens())
                {
                    // Maps each token type back to its symbolic name. A type absent from the map
                    // makes First throw, and the catch below turns that into an error marker.
                    var symbolName = parser.TokenTypeMap.First(x => x.Value == token.Type).Key;

                    // Literal names such as '+' are printed without their quotes. EOF gets no
                    // trailing space, and any other name is wrapped in dollar signs, as in $ID$.
                    if (symbolName.StartsWith("'") && symbolName.EndsWith("'"))
                        sb.Append(symbolName.Substring(1, symbolName.Length - 2)).Append(" ");
                    else if (symbolName == "EOF")
                        sb.Append("EOF");
                    else
                        sb.Append("$").Append(symbolName).Append("$").Append(" ");
                }
            }
            catch (Exception ex)
            {
                sb.Append("<ERROR '").Append(ex.GetType()).Append("'>");
            }

            if (parser.NumberOfSyntaxErrors > 0)
                sb.Append(" <SYNTAX ERRORS COUNT=").Append(parser.NumberOfSyntaxErrors).Append(">");

            sb.Append(" <PARSER TYPE='").Append(parser.GetType().Name).Append("'>");

            return sb.ToString();
        }

        public static IEnumerable<IToken> GetTokens(this ITokenStream tokenStream)
        {
            for (int i = 0; i < tokenStream.Size; i++)
            {
                yield return tokenStream.Get(i);
            }
        }
    }
}
