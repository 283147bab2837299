using System.Xml;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.Utils;

namespace LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile
{
   /// <summary>
   /// Config section in a web.config file
   /// </summary>
   public class ConfigSection : IConfigSection
   {
      private readonly ITextFileLineParser _lineParser;
      private readonly ConfigSnippetBuilder _snippetBuilder = new ConfigSnippetBuilder();
      /// <summary>
      /// This holds the cached snippet and stays null until Snippet is first read.
      /// </summary>
      private string _snippet;
      /// <summary>
      /// Constructor for IConfigSection
      /// </summary>
      /// <param name="filePath">The path to the file used to create the section</param>
      /// <param name="node">The XMLNode used to create the section</param>
      /// <param name="lineParser">An implementation of ITextFileLineParser to find section length based on locations</param>
      public ConfigSection(string filePath, XmlNode node, ITextFileLineParser lineParser)
      {
         FilePath = filePath;
         Node = node;
         _lineParser = lineParser;
      }

      /// <summary>
      /// Path to the File
      /// </summary>
      public string FilePath { get; }
      /// <summary>
      /// Section XmlNode
      /// </summary>
      public XmlNode Node { get; }

      public IConfigSection NextSection { get; set; }

      public IConfigSection Parent { get; set; }

      /// <summary>
      /// A snippet of the section
      /// </summary>
      public string Snippet
      {
         get
         {
            // The snippet is built once per section and reused on later reads. If the builder
            // returns null, it is built again on the next read.
            if (_snippet != null)
            {
               return _snippet;
            }
            // The snippet is built from the node's outer XML, so it includes the section element
            // itself and all of its children.
            _snippet = _snippetBuilder.Build(Node.OuterXml, _lineParser);
            return _snippet;
         }
      }
   }
}
