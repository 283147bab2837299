namespace GalveLor
{
    using System.Collections.Generic;
    using DalteNo.TeamServerMessages.Finding;

    /// <summary>
    /// Contains the findings and client technology data found during analysis
    /// </summary>
    public class FileAnalysisResults
    {
        /// <summary>
        /// Gets or sets the list of findings found in an application
        /// </summary>
        public List<FindingDTM> Findings { get; set; } = new List<FindingDTM>();

        /// <summary>
        /// Gets or sets the list of client technologies found in an application
        /// </summary>
        public List<string> Technologies { get; set; } = new List<string>();
    }
}
