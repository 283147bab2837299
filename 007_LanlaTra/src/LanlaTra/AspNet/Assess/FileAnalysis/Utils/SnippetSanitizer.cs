namespace LanlaTra.AspNet.Assess.FileAnalysis.Utils
{
	using System.Text.RegularExpressions;

	public class SnippetSanitizer : ISnippetSanitizer
	{
		#region Members

		/// <summary>
		/// The lazy value ends at the first quote, semicolon or line end, so pwd = "abc"
		/// becomes password="******".
		/// </summary>
		public static readonly Regex PasswordRegex = new Regex(@"(password|pwd)(\s?)+=(\s?)+(""?).+?(""|;|(?=\r|\n)|$)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

		private static readonly Regex ConnStringRegex = new Regex(@"connectionString(\s?)+=(\s?)+(""?).+?""", RegexOptions.Compiled | RegexOptions.IgnoreCase);

		#endregion

		public string RemoveSensitiveData(string snippet)
		{
			if (string.IsNullOrEmpty(snippet))
			{
				return snippet;
			}
			// Connection strings are masked first, so a password inside one is already gone before
			// the password pattern runs.
			snippet = ConnStringRegex.Replace(snippet, @"connectionString=""******""");
			snippet = PasswordRegex.Replace(snippet, @"password=""******""");

			return snippet;
		}
	}
}
