using System.IO;
using Antlr4.Runtime;
using Antlr4.Runtime.Misc;
using DalteNo.Logs;

namespace LanlaTra.Antlr
{
	/// <summary>
	/// Takes lexer / parser errors and logs them into the Telrario logging setup.
	///
	/// See <see cref="AntlrExtensions"/>
	/// </summary>
	public class AntlerErrorListener<T>: IAntlrErrorListener<T>
	{
		private readonly string _loggerName;

		public AntlerErrorListener(string loggerName)
		{
			_loggerName = loggerName;
		}

		public void SyntaxError(TextWriter output, IRecognizer recognizer, T offendingSymbol, int line, int charPositionInLine, string msg, RecognitionException e)
		{
			// Errors are only logged at debug level and never thrown, so parsing continues past
			// syntax errors.
			Logging.LogDebug(() => $"Antlr Error for {_loggerName}: line {line}:{charPositionInLine} {msg}");
		}
	}
}
