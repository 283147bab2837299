namespace LanlaTra.AspNet.Assess.FileAnalysis.Utils
{
    public interface ISnippetSanitizer
    {
        string RemoveSensitiveData(string snippet);
    }
}
