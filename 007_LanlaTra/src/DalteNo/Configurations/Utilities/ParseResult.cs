namespace DalteNo.Configurations.Utilities
{
    /// <summary>
    /// Holds the results of parsing a YAML yaml
    /// </summary>
    public class ParseResult
    {
        /// <summary>
        /// Indicates if the YAML we parsed was valid
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// Line number of potential parse error
        /// </summary>
        public int LineNumber { get; set; }

        /// <summary>
        /// Column number where the line started
        /// </summary>
        public int StartColumn { get; set; }

        /// <summary>
        /// Column number where the line ended
        /// </summary>
        public int EndColumn { get; set; }

        /// <summary>
        /// Shows and error condition in the result
        /// </summary>
        public string Error { get; set; }
    }
}
