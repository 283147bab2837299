namespace LanlaTra.AspNet.Assess.FileAnalysis.Utils
{
    /// <summary>
    /// The lines of a text file, and the lines on which a piece of its text stands.
    /// </summary>
    public interface ITextFileLineParser
    {
        string[] FileLines { get; }
        TextFileLine[] GetMatchingLines(string text);
    }
}
