using System.Collections.Generic;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Aspx
{
    public interface IAspxFileProvider
    {
        List<IAspxFile> GetAspxFiles(string appPhysicalPath, IReadOnlyList<string> appDirectories);
    }
}
