using System.Xml;

namespace LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile
{
    /// <summary>
    /// One element of a configuration file; further elements of the same section follow through
    /// <see cref="NextSection"/>.
    /// </summary>
    public interface IConfigSection
    {
        string FilePath { get; }
        XmlNode Node { get; }
        string Snippet { get; }
        IConfigSection NextSection { get; }
        /// <summary>The same section one level up, where the builder knows it.</summary>
        IConfigSection Parent { get; }
    }
}
