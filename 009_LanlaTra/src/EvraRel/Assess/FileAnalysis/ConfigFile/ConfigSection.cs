/*
 * Pairs one XML node from a configuration file with that file's path, and turns the node's inner
 * XML into a text snippet the first time Snippet is read.
 */
using System.Xml;
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.Utils;

namespace EvraRel.Assess.FileAnalysis.ConfigFile
{
    public class ConfigSection : IConfigSection
    {
        private readonly ITextFileLineParser _lineParser;
        private readonly ConfigSnippetBuilder _configSnippetBuilder = new ConfigSnippetBuilder();
        private readonly string _filePath;
        private readonly XmlNode _node;
        private string _snippet;

        public ConfigSection(string filePath, XmlNode node, ITextFileLineParser lineParser)
        {
            _filePath = filePath;
            _node = node;
            _lineParser = lineParser;
        }

        public string FilePath => _filePath;

        public XmlNode Node => _node;

        /// <summary>
        /// The snippet is built from InnerXml through the line parser and kept in _snippet, so
        /// later reads reuse it. A null result is not kept, so Build would run again.
        /// </summary>
        public string Snippet => _snippet ?? (_snippet = _configSnippetBuilder.Build(Node.InnerXml, _lineParser));
    }
}
