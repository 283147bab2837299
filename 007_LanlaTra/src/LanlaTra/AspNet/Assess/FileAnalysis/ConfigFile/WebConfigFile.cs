#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using DalteNo.Logs;
using DalteNo.Wrappers;
using LanlaTra.AspNet.Assess.FileAnalysis.Utils;
using NLog;
using DalteNo.Utilities;

namespace LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile
{
    /**
     * This class is used to represent web.config files. It, or more specifically
     * the document, stores the configuration of an active web.config file. It also
     * stores reference to the location elements within such configuration files.
     */
    public partial class WebConfigFile: IWebConfigFile
    {
        /// <summary>
        /// HRESULT of a Windows sharing violation, compared by ReadFileWithRetry to decide whether
        /// a failed read is worth retrying because another process holds the file.
        /// </summary>
        private const int SharingViolation = -2147024864;
        private static readonly ILogger Logger = NLogManager.CreateLogger("WebConfigFile");

        public string FilePath { get; }
        public ConfigFileType FileType { get; }
        public bool IsValid { get; }
        public string LocationPath { get; }
        public List<IWebConfigFile> Locations { get; }
        public string RelativePath { get; }
        private readonly XmlDocument _xmlDoc;
        private readonly Dictionary<SectionName, IConfigSection> _configSections = new Dictionary<SectionName, IConfigSection>();
        private readonly ITextFileLineParser _fileLineParser;
        private readonly IConfigSectionBuilder _configSectionBuilder;

        /**
         * Constructor used to create a representation of a physical
         * web.config file as well as create and return its location nodes.
         */
        public WebConfigFile(IFileWrap fileWrap, string filePath, string applicationPath, ConfigFileType fileType, IConfigSectionBuilder configSectionBuilder)
        {
            FilePath = filePath;
            XmlDocument doc = null;
            _xmlDoc = doc;
            LocationPath = null;
            Locations = new List<IWebConfigFile>();
            // Strips the application root from the path, e.g. "C:\site\sub\web.config" with root
            // "C:\site" gives "\sub\web.config". Every occurrence is removed, not only a leading
            // one.
            RelativePath = filePath.Replace(applicationPath, string.Empty); // get the relative path to the file from the app
            FileType = fileType;
            _configSectionBuilder = configSectionBuilder;


            try
            {
                string documentText = ReadFileWithRetry(fileWrap, filePath);

                // Skip this config if it is empty
                if (string.IsNullOrEmpty(documentText))
                {
                    Logger.Warn($"web.config file '{filePath}' has no content. File analysis will not be performed on this file.");
                    return;
                }

                // Parsing goes through the safe reader rather than XmlDocument.LoadXml so that the
                // reader's settings govern how DTDs and external entities in the config text are
                // handled.
                using (var reader = XmlUtils.CreateSafeXmlReader(documentText))
                {
                    _xmlDoc = new XmlDocument();
                    _xmlDoc.Load(reader);
                }

                // The line parser keeps the raw text so sections can be mapped back to line
                // numbers; it is created only after the XML loads, so an invalid file leaves it
                // null.
                _fileLineParser = new XmlFileLineParser(documentText);

                // IsValid is set last, so any exception from reading, parsing or the line parser
                // leaves it false.
                IsValid = true;
            }
            catch (Exception e)
            {
                Logger.Warn(e, $"Error reading XML of web.config file. File will not be analyzed.");
                Logger.Warn($"File path: {filePath}.");
            }

            // Create the location nodes for this web.config file
            try
            {
                // Runs even when loading failed; FindLocations returns early on a null document,
                // so Locations stays empty rather than the constructor throwing.
                FindLocations(RelativePath);
            }
            catch(Exception e)
            {
                Logger.Warn(e, $"Error initializing <location> nodes within web.config file. Content under location nodes will not be analyzed.");
                Logger.Warn($"Path to web.config: {filePath}.");
            }
        }

        /**
         * Constructor that creates a location node. Requires xml that is the content under the
         * location tag as a parameter along with it's location path and the relative path to
         * the web.config that the location tag appears in.
         */
        private WebConfigFile(string xmlContent, string locationPath, string filePath, string relativePath, IConfigSectionBuilder configSectionBuilder)
        {
            FilePath = filePath;
            LocationPath = locationPath;
            RelativePath = relativePath;
            // Location entries share the parent's FilePath and RelativePath, so findings under a
            // location point at the physical file that contains it.
            FileType = ConfigFileType.Location;
            _configSectionBuilder = configSectionBuilder;
            Locations = new List<IWebConfigFile>();

            _xmlDoc = null;

            // Empty content, e.g. a location element with no children, leaves IsValid false and
            // the document null.
            if (string.IsNullOrEmpty(xmlContent))
            {
                Logger.Debug(() => $"XML under location node '{locationPath}' within '{filePath}' has no content. File analysis will not be performed on this location.");
                return;
            }

            try
            {
                using (var reader = XmlUtils.CreateSafeXmlReader(xmlContent))
                {
                    _xmlDoc = new XmlDocument();
                    _xmlDoc.Load(reader);
                }

                _fileLineParser = new XmlFileLineParser(xmlContent);

                IsValid = true;
            }
            catch (Exception e)
            {
                Logger.Warn(e, $"Error reading XML of location '{locationPath}' within web.config file. Content under location will not be analyzed.");
                Logger.Warn($"Path to web.config file: {filePath}.");
            }
        }

        /**
         * Get a section from the config file with the provided name
         * Returns null if that section does not exist in this config file
         */
        public IConfigSection GetConfigSection(SectionName sectionName)
        {
            IConfigSection configSection;
            // Sections are built lazily and cached per name, including a null result, so a missing
            // section is looked up in the document only once.
            if (!_configSections.TryGetValue(sectionName, out configSection))
            {
                // The builder receives a null document and parser when this file failed to load;
                // the last argument tells it the XML is a location fragment rather than a full
                // configuration.
                configSection = _configSectionBuilder.Build(FilePath, _xmlDoc, sectionName, _fileLineParser, this.FileType == ConfigFileType.Location);
                _configSections.Add(sectionName, configSection);
            }

            return configSection;
        }

        /**
         * Finds all location nodes within the current web.config file and attempts to
         * create web.config file objects from them. Adds them to the locations list.
         */
        private void FindLocations(string relativePath)
        {
            var doc = _xmlDoc;

            if (doc == null)
            {
                return;
            }

            // Location elements placed directly under configuration are collected.
            XmlNodeList locations = doc.SelectNodes($"/configuration/location");

            if (locations == null)
            {
                return;
            }

            // Load and store each location node from the XML
            foreach (XmlNode location in locations)
            {
                string locationPath = location?.Attributes?["path"]?.Value;

                // A location without a path attribute is skipped, since it has no path to attach
                // its settings to.
                if (string.IsNullOrEmpty(locationPath))
                {
                    continue;
                }

                try
                {
                    // Each location is parsed from its inner XML alone, so nested location
                    // elements within it are not searched again.
                    var configFile = new WebConfigFile(location?.InnerXml, locationPath, FilePath, relativePath, _configSectionBuilder);
                    this.Locations.Add(configFile);
                }
                catch(Exception e)
                {
                    // One bad location is logged and skipped so that the remaining locations are
                    // still added.
                    Logger.Warn(e, $"Error creating <location> node within web.config file with location:{locationPath}. Content under location will not be analyzed.");
                }
            }
        }
    }
}
