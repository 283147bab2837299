namespace LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile
{
    /// <summary>
    /// Where a web.config came from: the application root, a child directory, or a location element.
    /// </summary>
    public enum ConfigFileType
    {
        Application,
        Directory,
        Location
    }
}
