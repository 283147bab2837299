namespace LanlaTra.AspNet.Assess.FileAnalysis.Aspx
{
    public interface IAspxFile
    {
        string FilePath { get; }
        string RelativePath { get; }
        string FileContents { get; }
        /// <summary>The page's &lt;%@ Page ... %&gt; directive; empty when it has none.</summary>
        string PageDirective { get; }
    }
}
