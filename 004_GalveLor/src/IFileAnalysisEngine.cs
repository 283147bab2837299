/*
 * Declares one operation that turns analysis settings into analysis results.
 */
namespace GalveLor
{
    public interface IFileAnalysisEngine
    {
        FileAnalysisResults AnalyzeApplication(FileAnalysisSettings settings);
    }
}
