using System.IO;

namespace LanlaTra.Antlr
{
	/// <summary>
	/// Take the input string and uppercase it before adding it to the stream
	/// </summary>
	public class UppercaseStringReader: StringReader
	{
		/// <summary>
		/// Uses ToUpperInvariant, so results do not depend on the thread culture.
		/// </summary>
		public UppercaseStringReader(string s) : base(s.ToUpperInvariant())
		{}
	}
}
