namespace DalteNo.Configurations.Utilities
{
	/// <summary>
	/// Outcome of syntax-checking a config file; the line, column and Error members describe where
	/// and why parsing failed.
	/// </summary>
	public class ParseResult
	{
		/// <summary>
		/// Whether or not the config file is syntactically valid.
		/// </summary>
		public bool IsValid { get; set; }
		/// <summary>
		/// Line number where the error occurred.
		/// </summary>
		public int LineNumber { get; set; }
		/// <summary>
		/// Column number of the beginning of the setting that contained the error.
		/// </summary>
		public int StartColumn { get; set; }
		/// <summary>
		/// Column number of the end of the setting that contained the error.
		/// </summary>
		public int EndColumn { get; set; }
		/// <summary>
		/// The error details.
		/// </summary>
		public string Error { get; set; }
	}
}
