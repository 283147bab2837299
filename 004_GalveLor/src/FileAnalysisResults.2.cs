/*
 * Holds one analysis's rule findings and detected technology names, both non-null by default.
 */
using DalteNo.TeamServerMessages.Finding;
using System.Collections.Generic;

namespace GalveLor
{
    public class FileAnalysisResults
    {
        public List<FindingDTM> Findings { get; set; } = new List<FindingDTM>();

        public List<string> Technologies { get; set; } = new List<string>();
    }
}
