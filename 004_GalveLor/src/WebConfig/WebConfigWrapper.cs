/*
 * Wraps one opened .NET Configuration for a web.config so rule classes can inspect it: either a
 * whole file opened through a virtual directory mapping, or a location entry handed in already
 * opened. Typed getters return resolved sections through GetSection, which merges inherited
 * values. The ByFileRead, node and snippet members work instead on the file's own text. That text
 * is read on demand by GetXmlContents and parsed by GetXmlDocFromFile, and both results are cached
 * for the life of the wrapper. The string-taking checks parse whatever section XML the caller
 * passes, such as SectionInformation.GetRawXml, and CreateSnippet maps that XML back to numbered
 * lines of the file.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Text;
using System.Web.Configuration;
using System.Xml;
using System.Xml.XPath;

namespace GalveLor.WebConfig
{
    using ServerConfig;

    public class WebConfigWrapper
    {
        /// <summary>
        /// Section paths relative to the configuration root, in the form GetSection and
        /// GetSectionGroup expect.
        /// </summary>
        private const string AuthorizationSession = "system.web/authorization";
        private const string AuthenticationSection = "system.web/authentication";
        private const string CompilationSection = "system.web/compilation";
        private const string CustomErrorsSection = "system.web/customErrors";
        private const string HttpRuntimeSectionGroup = "system.web/httpRuntime";
        private const string HttpCookiesSectionGroup = "system.web/httpCookies";
        private const string MembershipSection = "system.web/membership";
        private const string PagesSection = "system.web/pages";
        private const string RoleManagerSection = "system.web/roleManager";
        private const string SessionStateSection = "system.web/sessionState";
        private const string ServiceModelSection = "system.serviceModel";
        private const string TraceSection = "system.web/trace";
        private const string TrustSection = "system.web/trust";

        /// <summary>
        /// Absolute XPath expressions that GetNodeForSectionName runs against the parsed file;
        /// SelectSingleNode returns only the first match of each.
        /// </summary>
        private const string SectionAuthorization = "/configuration/system.web/authorization";
        private const string SectionCompilation = "/configuration/system.web/compilation";
        private const string SectionConnectionStrings = "/configuration/connectionStrings";
        private const string SectionCustomErrors = "/configuration/system.web/customErrors";
        private const string SectionFormsAuth = "/configuration/system.web/authentication/forms";
        private const string SectionHttpCookies = "/configuration/system.web/httpCookies";
        private const string SectionHttpRuntime = "/configuration/system.web/httpRuntime";
        private const string SectionLocation = "/configuration/location";
        private const string SectionMembership = "/configuration/system.web/membership";
        private const string SectionPages = "/configuration/system.web/pages";
        private const string SectionRoleManager = "/configuration/system.web/roleManager";
        private const string SectionServiceModel = "/configuration/system.serviceModel";
        private const string SectionSessionState = "/configuration/system.web/sessionState";
        private const string SectionTrace = "/configuration/system.web/trace";

        /// <summary>
        /// Set only by the two path-taking constructors; the parameterless constructor leaves these
        /// false or null.
        /// </summary>
        private readonly bool isRootWebConfig;
        private readonly bool isLocationWebConfig;
        /// <summary>
        /// Only the location constructor sets this, so GetLocationPath returns null for whole-file
        /// wrappers.
        /// </summary>
        private readonly string locationPath;
        private readonly string virtualFilePath;

        private readonly string filePath;
        /// <summary>
        /// Every typed getter goes through this object, and its FilePath names the file whose text
        /// is read.
        /// </summary>
        protected System.Configuration.Configuration _webConfig;

        // Assume that the xml stays the same.
        private string xmlContents;

        /// <summary>
        /// Parsed form of xmlContents, built on first use and reused; it stays null while the
        /// contents are null or empty, so a later call tries again.
        /// </summary>
        private XmlDocument xmlDoc;

        /// <summary>
        /// Set from outside through ParentConfig; AuthorizationCheckRule reads it to see what the
        /// parent denies, and null stands for no parent.
        /// </summary>
        private WebConfigWrapper parentConfig;

        private CustomHeadersCollection customHeaders;
        /// <summary>
        /// Records that parsing was attempted, so GetWebServerCustomHeaders parses at most once,
        /// even when that attempt failed.
        /// </summary>
        private bool retrievedCustomHeaders = false;

        public virtual WebConfigWrapper ParentConfig
        {
            get { return this.parentConfig; }
            set { this.parentConfig = value; }
        }

        private Version frameworkVersion = new Version(4, 0, 0, 0);

        public Version FrameworkVersion
        {
            get { return this.frameworkVersion; }
            set { this.frameworkVersion = value; }
        }

        /// <summary>
        /// Reads the whole file on first call and caches the text. A missing file or a failed read
        /// (logged) leaves the cache null and returns null, so the next call tries again.
        /// </summary>
        public virtual string GetXmlContents()
        {
            if (xmlContents == null)
            {
                if (File.Exists(this._webConfig.FilePath))
                {
                    try
                    {
                        xmlContents = File.ReadAllText(this._webConfig.FilePath);
                    }
                    catch (Exception ex)
                    {
                        DalteNo.Logs.Logging.LogError("Error reading contents from config file \"{0}\": {1}", _webConfig.FilePath, ex);
                    }
                }
            }
            return this.xmlContents;
        }

        public WebConfigWrapper()
        { }

        /// <summary>
        /// Maps the directory holding configFilePath as an application root whose config file is
        /// web.config, keyed by the computed virtual file path, then opens the configuration
        /// through that mapping. filePath comes from the opened configuration, not from the
        /// argument.
        /// </summary>
        public WebConfigWrapper(string configFilePath, string virtualPath, bool isRootWebConfig)
        {
            this.isRootWebConfig = isRootWebConfig;
            this.isLocationWebConfig = false;

            this.virtualFilePath = getWebConfigVirtualFilePath(virtualPath);

            var wcMup = new WebConfigurationFileMap();
            var dotNetAppPath = Path.GetDirectoryName(configFilePath);
            var vdm = new VirtualDirectoryMapping(dotNetAppPath, true, "web.config");
            wcMup.VirtualDirectories.Add(this.virtualFilePath, vdm);

            this._webConfig = WebConfigurationManager.OpenMappedWebConfiguration(wcMup, this.virtualFilePath);
            this.filePath = this._webConfig.FilePath;
        }

        /// <summary>
        /// Uses a configuration the caller has already opened, so no file is opened here and
        /// filePath is that of the containing file.
        /// </summary>
        public WebConfigWrapper(System.Configuration.Configuration configuration, string virtualPath, string locationPath)
        {
            this.isRootWebConfig = false;
            this.isLocationWebConfig = true;

            this.locationPath = locationPath;
            this.virtualFilePath = getWebConfigVirtualFilePath(virtualPath);

            this._webConfig = configuration;

            this.filePath = this._webConfig.FilePath;
        }

        /// <summary>
        /// The while body runs at most once, since it returns or breaks on its first pass. With a
        /// trailing slash and a later slash present, the text from that later slash on is kept and
        /// "web.config" appended; any other input gives "/web.config". For "/a/b/" the slash at
        /// index 2 gives "/b/web.config"; for "/app/" the slash at index 4 gives "/web.config"; "/"
        /// and "/app" both give "/web.config".
        /// </summary>
        private static string getWebConfigVirtualFilePath(string virtualPath)
        {
            var endsWithForwardSlash = virtualPath.EndsWith("/");
            while (endsWithForwardSlash)
            {
                int indexOfForwardSlash = virtualPath.IndexOf("/", 1);

                if (indexOfForwardSlash <= 0)
                {
                    break;
                }

                return virtualPath.Substring(indexOfForwardSlash) + "web.config";
            }
            return "/web.config";
        }

        public virtual bool IsApplicationRootWebConfig()
        {
            return this.isRootWebConfig;
        }

        public virtual bool IsLocationWebConfig()
        {
            return this.isLocationWebConfig;
        }

        public virtual string GetLocationPath()
        {
            return this.locationPath;
        }

        public virtual string GetFilePath()
        {
            return this.filePath;
        }

        public virtual string GetVirtualFilePath()
        {
            return this.virtualFilePath;
        }

        /// <summary>
        /// Each call builds a new wrapper over the configuration's location collection.
        /// </summary>
        public virtual LocationsConfigWrapper GetLocations()
        {
            return new LocationsConfigWrapper(this._webConfig.Locations);
        }

        /// <summary>
        /// Each typed getter asks the configuration for the named section and casts it; the result
        /// holds merged settings, inherited values included, not only what this file writes.
        /// </summary>
        public virtual CustomErrorsSection GetCustomErrorsSection()
        {
            return (CustomErrorsSection)this._webConfig.GetSection(WebConfigWrapper.CustomErrorsSection);
        }

        /// <summary>
        /// Headers come from the file text, not the resolved configuration. The first call's result
        /// is cached, so inheritedCustomHeaders passed on later calls is not used. A parse error is
        /// logged and replaced by a collection built from an empty string.
        /// </summary>
        public virtual CustomHeadersCollection GetWebServerCustomHeaders(CustomHeadersCollection inheritedCustomHeaders)
        {
            if (!retrievedCustomHeaders)
            {
                try
                {
                    customHeaders = CustomHeadersParser.ParseXmlIntoCustomHeaders(this.GetXmlContents(), inheritedCustomHeaders);
                }
                catch (Exception e)
                {
                    customHeaders = new CustomHeadersCollection(string.Empty, null);
                    DalteNo.Logs.Logging.LogError("Error parsing custom headers for web.config:" + e.Message + ". Stack:" + e.StackTrace + ".");
                }

                retrievedCustomHeaders = true;
            }
            return customHeaders;
        }

        public virtual PagesSection GetPagesSection()
        {
            return (PagesSection)this._webConfig.GetSection(WebConfigWrapper.PagesSection);
        }

        public virtual HttpRuntimeSection GetHttpRuntimeSection()
        {
            return (HttpRuntimeSection)this._webConfig.GetSection(WebConfigWrapper.HttpRuntimeSectionGroup);
        }

        public virtual TraceSection GetTraceSection()
        {
            return (TraceSection)this._webConfig.GetSection(WebConfigWrapper.TraceSection);
        }

        public virtual CompilationSection GetCompilationSection()
        {
            return (CompilationSection)this._webConfig.GetSection(WebConfigWrapper.CompilationSection);
        }

        public virtual SessionStateSection GetSessionStateSection()
        {
            return (SessionStateSection)this._webConfig.GetSection(WebConfigWrapper.SessionStateSection);
        }

        public virtual AuthorizationSection GetAuthorizationSection()
        {
            return (AuthorizationSection)this._webConfig.GetSection(WebConfigWrapper.AuthorizationSession);
        }

        public virtual AuthenticationSection GetAuthenticationSection()
        {
            return (AuthenticationSection)this._webConfig.GetSection(WebConfigWrapper.AuthenticationSection);
        }

        /// <summary>
        /// Reads forms settings through the authentication section, so they resolve the same way
        /// that section does.
        /// </summary>
        public virtual FormsAuthenticationConfiguration GetFormsConfiguration()
        {
            return this.GetAuthenticationSection().Forms;
        }

        public virtual HttpCookiesSection GetHttpCookiesSection()
        {
            return (HttpCookiesSection)this._webConfig.GetSection(WebConfigWrapper.HttpCookiesSectionGroup);
        }

        /// <summary>
        /// Uses the configuration's ConnectionStrings property rather than GetSection.
        /// </summary>
        public virtual ConnectionStringsSection GetConnectionStringsSection()
        {
            return this._webConfig.ConnectionStrings;
        }

        public virtual MembershipSection GetMembershipSection()
        {
            return (MembershipSection)this._webConfig.GetSection(WebConfigWrapper.MembershipSection);
        }

        public virtual RoleManagerSection GetRoleManagerSection()
        {
            return (RoleManagerSection)this._webConfig.GetSection(WebConfigWrapper.RoleManagerSection);
        }

        /// <summary>
        /// The section group is requested only when the file text contains a
        /// /configuration/system.serviceModel element; otherwise, or when the file cannot be read
        /// or parsed, null is returned.
        /// </summary>
        public virtual System.ServiceModel.Configuration.ServiceModelSectionGroup GetServiceModelSectionGroup()
        {
            if (this.VerifyHasNodeByFileRead(SectionName.ServiceModel))
            {
                return (System.ServiceModel.Configuration.ServiceModelSectionGroup)this._webConfig.GetSectionGroup(WebConfigWrapper.ServiceModelSection);
            }
            return null;
        }

        public virtual TrustSection GetTrustSection()
        {
            return (TrustSection)this._webConfig.GetSection(WebConfigWrapper.TrustSection);
        }

        /// <summary>
        /// Parses through the XmlUtils reader helper; exceptions are not caught here and reach the
        /// calling methods, which catch and log them.
        /// </summary>
        private XmlDocument GetXmlDocFromFile()
        {
            if (this.xmlDoc == null)
            {
                var xml = this.GetXmlContents();
                if (!string.IsNullOrEmpty(xml))
                {
                    using (XmlReader xr = DalteNo.Utilities.XmlUtils.CreateSafeXmlReader(xml))
                    {
                        this.xmlDoc = new XmlDocument();
                        this.xmlDoc.Load(xr);
                    }
                }
            }

            return this.xmlDoc;
        }

        /// <summary>
        /// True only when the file was parsed and contains the section's element; read or parse
        /// errors are logged and give false.
        /// </summary>
        public virtual bool VerifyHasNodeByFileRead(SectionName sectionName)
        {
            bool found = false;
            try
            {
                var doc = GetXmlDocFromFile();
                if (doc != null && GetNodeForSectionName(doc, sectionName) != null)
                {
                    found = true;
                }
            }
            catch (Exception e)
            {
                DalteNo.Logs.Logging.LogWarning(
                    "Failed to VerifyHasNode for config section: {0}, path: {1} with error: {2}",
                    sectionName,
                    this._webConfig.FilePath,
                    e);
            }
            return found;
        }

        /// <summary>
        /// Only tests that the passed text is non-empty; it is not parsed.
        /// </summary>
        public virtual bool VerifyHasNode(string xmlContents)
        {
            if (!string.IsNullOrEmpty(xmlContents))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Parses the passed section XML, reads the attribute from its first child node and reports
        /// whether its integer value exceeds thresholdValue. For threshold 20, "30" gives true
        /// while "20", "abc" or a missing attribute give false. Unlike verifyAttributeValue, parse
        /// errors are not caught here.
        /// </summary>
        public virtual bool VerifyAttributeValueIsGreaterThan(string xmlContents, int thresholdValue, string attributeName)
        {
            var retVal = false;

            if (!string.IsNullOrEmpty(xmlContents))
            {
                using (var xr = DalteNo.Utilities.XmlUtils.CreateSafeXmlReader(xmlContents))
                {
                    var doc = new XmlDocument();
                    doc.Load(xr);

                    var attribute = GetXmlAttributeByName(doc.FirstChild, attributeName);
                    for (var attr = attribute; attr != null; attr = null)//just to avoid lots of indenting
                    {
                        int attrValue = 0;

                        if (int.TryParse(attr.Value, out attrValue))
                        {
                            if (attrValue > thresholdValue)
                            {
                                retVal = true;
                            }
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// The for body runs once when doc is non-null. The result is true only when the attribute
        /// exists on the file's section element and differs, ignoring case, so a missing file,
        /// section or attribute gives false; errors are logged and also give false.
        /// </summary>
        public virtual bool VerifyAttributeValueIsNotByFileRead(SectionName sectionName, string attributeName, string attributeValue)
        {
            try
            {
                var doc = GetXmlDocFromFile();
                for (var innerDoc = doc; innerDoc != null; innerDoc = null)//just to avoid lots of indenting
                {
                    var attr = GetXmlAttributeByName(GetNodeForSectionName(doc, sectionName), attributeName);
                    if (attr != null)
                    {
                        return string.Compare(attr.Value, attributeValue, true) != 0;
                    }
                }
            }
            catch (Exception e)
            {
                DalteNo.Logs.Logging.LogWarning(
                    "Failed to VerifyAttributeValue for attribute: {0}, value: {1}, path: {2} with error: {3}",
                    attributeName, attributeValue, this._webConfig.FilePath, e);
            }

            return false;
        }

        /// <summary>
        /// Same lookup as the method above, but true only when a present attribute equals
        /// attributeValue ignoring case.
        /// </summary>
        public virtual bool VerifyAttributeValueByFileRead(SectionName sectionName, string attributeName, string attributeValue)
        {
            try
            {
                var doc = GetXmlDocFromFile();
                for (var innerDoc = doc; innerDoc != null; innerDoc = null)//just to avoid lots of indenting
                {
                    var attr = GetXmlAttributeByName(GetNodeForSectionName(doc, sectionName), attributeName);
                    if (attr != null)
                    {
                        return string.Compare(attr.Value, attributeValue, true) == 0;
                    }
                }
            }
            catch (Exception e)
            {
                DalteNo.Logs.Logging.LogWarning(
                    "Failed to VerifyAttributeValue for attribute: {0}, value: {1}, path: {2} with error: {3}",
                    attributeName, attributeValue, this._webConfig.FilePath, e);
            }

            return false;
        }

        /// <summary>
        /// Both public checks share verifyAttributeValue and differ only in the comparison mode
        /// they pass.
        /// </summary>
        public virtual bool VerifyAttributeValueIsNot(string xmlContents, string attributeName, string attributeValue)
        {
            return this.verifyAttributeValue(xmlContents, attributeName, attributeValue, VerifyAttributeValueIfIs.Not);
        }

        public virtual bool VerifyAttributeValue(string xmlContents, string attributeName, string attributeValue)
        {
            return this.verifyAttributeValue(xmlContents, attributeName, attributeValue, VerifyAttributeValueIfIs.Is);
        }

        /// <summary>
        /// Parses the passed XML and reads the attribute from its first child node. Empty input, a
        /// missing attribute or a parse error (logged) all give false for Is and Not alike, so Not
        /// does not report an absent attribute. For an attribute value "TRUE" and attributeValue
        /// "true", Is gives true and Not gives false.
        /// </summary>
        private bool verifyAttributeValue(string xmlContents, string attributeName, string attributeValue, VerifyAttributeValueIfIs verifyIfIs)
        {
            var retVal = false;

            try
            {
                if (!string.IsNullOrEmpty(xmlContents))
                {
                    using (var xr = DalteNo.Utilities.XmlUtils.CreateSafeXmlReader(xmlContents))
                    {
                        var doc = new XmlDocument();
                        doc.Load(xr);

                        var attribute = GetXmlAttributeByName(doc.FirstChild, attributeName);
                        if (attribute != null)
                        {
                            switch (verifyIfIs)
                            {
                                case VerifyAttributeValueIfIs.Is:
                                    retVal = string.Compare(attribute.Value, attributeValue, true) == 0;
                                    break;
                                case VerifyAttributeValueIfIs.Not:
                                    retVal = string.Compare(attribute.Value, attributeValue, true) != 0;
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                DalteNo.Logs.Logging.LogWarning(
                    "Failed to VerifyAttributeValue for attribute: {0}, value: {1}, path: {2} with error: {3}",
                    attributeName, attributeValue, this._webConfig.FilePath, e);
            }
            return retVal;
        }

        /// <summary>
        /// Runs its body at most once. A null node, or a node without an attribute collection such
        /// as a text node, gives null; the indexer also gives null when the element lacks the
        /// attribute.
        /// </summary>
        private static XmlAttribute GetXmlAttributeByName(XmlNode node, string attributeName)
        {
            for (var currentElement = node; currentElement != null; currentElement = null)//just to avoid lots of indenting
            {
                if (node.Attributes != null)
                {
                    return node.Attributes[attributeName];
                }
            }
            return null;
        }

        /// <summary>
        /// InnerXml leaves out the element's own tag and attributes. A missing file or section
        /// gives an empty string, and errors are logged rather than thrown.
        /// </summary>
        public virtual string GetNodeInnerXml(SectionName sectionName)
        {
            string xml = string.Empty;

            try
            {
                XmlDocument doc = GetXmlDocFromFile();
                if (doc != null)
                {
                    XmlNode node = GetNodeForSectionName(doc, sectionName);
                    if (node != null)
                    {
                        xml = node.InnerXml;
                    }
                }
            }
            catch (Exception e)
            {
                DalteNo.Logs.Logging.LogWarning(
                    "Failed to VerifyHasNode for config section: {0}, path: {1} with error: {2}",
                    sectionName,
                    this._webConfig.FilePath,
                    e);
            }
            return xml;
        }

        /// <summary>
        /// Runs a caller-supplied XPath against the parsed file and returns the first match or
        /// null; an invalid expression is logged rather than thrown.
        /// </summary>
        public virtual XmlNode SelectNodeForPath(string xmlPath)
        {
            XmlNode nodes = null;

            try
            {
                XmlDocument doc = GetXmlDocFromFile();

                if (doc != null)
                {
                    nodes = doc.SelectSingleNode(xmlPath);
                }
            }
            catch (Exception e)
            {
                DalteNo.Logs.Logging.LogWarning(
                    "Failed to SelectNodeForPath for path {0} in config path: {1} with error: {2}",
                    xmlPath,
                    this._webConfig.FilePath,
                    e);
            }
            return nodes;
        }

        /// <summary>
        /// Works like SelectNodeForPath, with the XPath chosen from a SectionName value.
        /// </summary>
        public virtual XmlNode GetNodeForSection(SectionName section)
        {
            XmlNode node = null;

            try
            {
                XmlDocument doc = GetXmlDocFromFile();

                if (doc != null)
                {
                    node = GetNodeForSectionName(doc, section);
                }
            }
            catch (Exception e)
            {
                DalteNo.Logs.Logging.LogWarning(
                    "Failed to SelectNodeForSection {0} in config path: {1} with error: {2}",
                    section,
                    this._webConfig.FilePath,
                    e);
            }
            return node;
        }

        /// <summary>
        /// The for loop runs once and the switch picks the fixed XPath; SectionName values without
        /// a case leave the result null. For Location only the first location element in the file
        /// is returned.
        /// </summary>
        private static XmlNode GetNodeForSectionName(XmlDocument xmlDoc, SectionName sectionName)
        {
            XmlNode node = null;
            for (; ; )//to avoid indenting a lot.
            {
                switch (sectionName)
                {
                    case SectionName.Authorization:
                        node = xmlDoc.SelectSingleNode(SectionAuthorization);
                        break;

                    case SectionName.Compilation:
                        node = xmlDoc.SelectSingleNode(SectionCompilation);
                        break;

                    case SectionName.ConnectionStrings:
                        node = xmlDoc.SelectSingleNode(SectionConnectionStrings);
                        break;

                    case SectionName.CustomErrors:
                        node = xmlDoc.SelectSingleNode(SectionCustomErrors);
                        break;

                    case SectionName.HttpRuntime:
                        node = xmlDoc.SelectSingleNode(SectionHttpRuntime);
                        break;

                    case SectionName.Pages:
                        node = xmlDoc.SelectSingleNode(SectionPages);
                        break;

                    case SectionName.SessionState:
                        node = xmlDoc.SelectSingleNode(SectionSessionState);
                        break;

                    case SectionName.FormsAuth:
                        node = xmlDoc.SelectSingleNode(SectionFormsAuth);
                        break;

                    case SectionName.HttpCookies:
                        node = xmlDoc.SelectSingleNode(SectionHttpCookies);
                        break;

                    case SectionName.Location:
                        node = xmlDoc.SelectSingleNode(SectionLocation);
                        break;

                    case SectionName.Membership:
                        node = xmlDoc.SelectSingleNode(SectionMembership);
                        break;

                    case SectionName.RoleManager:
                        node = xmlDoc.SelectSingleNode(SectionRoleManager);
                        break;

                    case SectionName.ServiceModel:
                        node = xmlDoc.SelectSingleNode(SectionServiceModel);
                        break;

                    case SectionName.Trace:
                        node = xmlDoc.SelectSingleNode(SectionTrace);
                        break;
                }
                break;
            }
            return node;
        }

        /// <summary>
        /// Finds the first exact occurrence of sectionXml in the file text and returns the
        /// surrounding lines, each prefixed with its one-based number and a colon, with carriage
        /// returns removed. Empty input, an unreadable file or a section absent from the text
        /// returns sectionXml unchanged. The while loop runs only once.
        /// </summary>
        public string CreateSnippet(string sectionXml)
        {
            if (string.IsNullOrEmpty(sectionXml))
            {
                return sectionXml;
            }

            while (true)
            {
                var fileContents = this.GetXmlContents();
                if (string.IsNullOrEmpty(fileContents))
                {
                    return sectionXml;
                }

                int start = fileContents.IndexOf(sectionXml);
                if (start == -1)
                {
                    return sectionXml;
                }

                string[] lines = fileContents.Split(new[] { '\n' }, StringSplitOptions.None);
                StringBuilder sb = null;
                string firstPreviousLine = null;
                int pos = 0;
                int lineNumber = 1;
                int end = start + sectionXml.Length;
                bool inEnd = false;

                foreach (var line in lines)
                {
                    pos += line.Length + 1;

                    if (inEnd)
                    {
                        if (sb == null)
                        {
                            sb = new StringBuilder();
                        }

                        sb.AppendLine(lineNumber + ": " + line.Replace("\r", string.Empty));
                        break;
                    }
                    else
                    {
                        if (pos < start)
                        {
                            firstPreviousLine = line.Replace("\r", string.Empty);
                        }
                        else
                        {
                            if (sb == null)
                            {
                                sb = new StringBuilder(sectionXml.Length);
                                if (firstPreviousLine != null)
                                {
                                    sb.AppendLine((lineNumber - 1) + ": " + firstPreviousLine);
                                }
                            }

                            sb.AppendLine(lineNumber + ": " + line.Replace("\r", string.Empty));
                        }

                        if (pos > end)
                        {
                            inEnd = true;
                        }
                    }
                    lineNumber++;
                }

                // With no lines gathered, the method falls back to returning the raw section XML.
                if (sb == null)
                {
                    break;
                }

                if (sb.Length == 0)
                {
                    break;
                }

                return sb.ToString();
            }
            return sectionXml;
        }
    }
}
