using System.IO;

namespace LanlaTra.Antlr
{
	/// <summary>
	/// Take the input string and uppercase it before adding it to the stream
	/// </summary>
	public class UppercaseStringReader: StringReader
	{
		/// <summary>
		/// Uses current-culture ToUpper, so results can depend on the thread culture.
		/// </summary>
		public UppercaseStringReader(string s) : base(s.ToUpper())
		{}
	}
}
