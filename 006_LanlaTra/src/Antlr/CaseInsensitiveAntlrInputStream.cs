using Antlr4.Runtime;

namespace LanlaTra.Antlr
{
	/// <summary>
	/// Force all input to uppercase, for case-insensitive parsing
	/// </summary>
	public class CaseInsensitiveAntlrInputStream : AntlrInputStream
	{
		public CaseInsensitiveAntlrInputStream(string s)
		{
			// Loads the uppercased text in 1024-character chunks, so the grammar must match
			// uppercase tokens only.
			Load(new UppercaseStringReader(s), 1024, 1024);
		}
	}
}
