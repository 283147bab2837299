/*
 * Routes ANTLR syntax errors to a shared NLog logger at debug level, tagging each message with the
 * caller-supplied name so that errors from different lexers or parsers can be told apart.
 */
#nullable enable
namespace LanlaTra.Product.Shared.Antlr
{
    using System.IO;

    using Common.Logs;

    using global::Antlr4.Runtime;

    using NLog;

    public class AntlerErrorListener<T> : IAntlrErrorListener<T>
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AntlerErrorListener<T>));
        private readonly string _loggerName;

        public AntlerErrorListener(string loggerName)
        {
            this._loggerName = loggerName;
        }

        public void SyntaxError(TextWriter output, IRecognizer recognizer, T offendingSymbol, int line, int charPositionInLine, string msg, RecognitionException e)
        {
            // The lambda lets the message be built only when debug logging is enabled.
            Logger.Debug(() => $"Antlr Error for {this._loggerName}: line {line}:{charPositionInLine} {msg}");
        }
    }
}
