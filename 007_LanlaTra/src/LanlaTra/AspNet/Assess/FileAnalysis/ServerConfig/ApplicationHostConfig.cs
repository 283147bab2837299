using System.Collections.Generic;
using System.IO;
using System.Xml;
using DalteNo.Logs;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.AspNet.Assess.FileAnalysis.Utils;

using NLog;

namespace LanlaTra.AspNet.Assess.FileAnalysis.ServerConfig
{
	/// <summary>
	/// Represents the ASP .Net server configuration file, representing the web server configuration that all applications inherit from.
	/// Generally, this file is not intended to be edited by users, however it can contain important information about the server configuration.
	/// </summary>
	public class ApplicationHostConfig : IApplicationHostConfig
	{
		private readonly ITextFileLineParser _fileLineParser;
		private readonly IConfigSectionBuilder _configSectionBuilder;
		private readonly XmlDocument _xmlDoc;
		private static readonly ILogger Logger = NLogManager.CreateLogger("ApplicationHostConfig");
		
		/// <summary>
		/// The file system path to the configuration file being represented.
		/// </summary>
		public string FilePath { get; set; }

		/// <summary>
		/// A cache of all <see cref="IConfigSection"/>s.
		/// </summary>
		private readonly Dictionary<SectionName, IConfigSection> _configSections = new Dictionary<SectionName, IConfigSection>();

		/// <summary>
		/// A dictionary of headers that the server configuration adds to responses. Keys are the names of the headers added
		/// (not the values)
		/// </summary>
		public Dictionary<string, string> AddedHeaders { get; set; }
		
		/// <summary>
		/// Creates a new instance.
		/// </summary>
		/// <param name="fileLineParser">Dependency tool for determining the line number for text content within the wrapper file.</param>
		/// <param name="configSectionBuilder">Dependency tool for building web configuration sections</param>
		/// <param name="xmlDoc">Content of this web configuration file</param>
		/// <param name="filePath">The file system path to this file</param>
		public ApplicationHostConfig(ITextFileLineParser fileLineParser, IConfigSectionBuilder configSectionBuilder, XmlDocument xmlDoc, string filePath)
		{
			_fileLineParser = fileLineParser;
			_configSectionBuilder = configSectionBuilder;
			_xmlDoc = xmlDoc;
			FilePath = filePath;
			// Built eagerly, so the custom headers section is parsed and cached before any caller
			// asks for it; GetConfigSection must therefore work with only the fields set above.
			AddedHeaders = InitializeAddedHeaders();
			Logger.Trace(() => $"Server configuration file adds '{AddedHeaders.Count}' custom headers. File path: {filePath}");
		}

		/// <summary>
		/// Derives the headers the server configuration adds, starting from an empty set.
		/// </summary>
		private Dictionary<string, string> InitializeAddedHeaders()
		{
			var headerConfig = GetConfigSection(SectionName.CustomHeaders);
			// An absent section means the server adds no headers; an empty dictionary keeps
			// AddedHeaders non-null for callers that enumerate it.
			if (headerConfig == null)
			{
				return new Dictionary<string, string>();
			}

			var headerParser = new CustomerHeaderParser();
			return headerParser.Parse(headerConfig.Node);
		}
		
		/// <inheritdoc cref="IConfigSectionResolver"/>
		public IConfigSection GetConfigSection(SectionName sectionName)
		{
			// Each section is built at most once per instance; a null result is cached too, so a
			// missing section is not rebuilt on later calls.
			if (!_configSections.TryGetValue(sectionName, out var section))
			{
				// The final false is passed for every section built from this file.
				section = _configSectionBuilder.Build(FilePath, _xmlDoc, sectionName, _fileLineParser, false);
				_configSections.Add(sectionName, section);
			}

			return section;
		}
	}
}
