using DalteNo.Logs;
using DalteNo.Utilities;
using System;
using System.Configuration;
using System.IO;
using System.ServiceModel.Configuration;
using System.Text;
using System.Web.Configuration;
using System.Xml;

namespace GalveLor.WebConfig
{
    /// <summary>
    /// Wraps one config file, or one location within it, giving access through both the typed
    /// configuration API and a lazily parsed raw XML copy of the file.
    /// </summary>
    public class WebConfigWrapper
    {
        /// <summary>
        /// Selects whether a case-insensitive attribute comparison must match the value or must
        /// differ from it.
        /// </summary>
        private enum VerifyMode
        {
            AttributeIsAnythingExceptValue,
            AttributeIsExactMatchForValue
        }

        // Define well-known XPath strings - web
        private const string AUTHORIZATION_PATH = "system.web/authorization";
        private const string AUTHENTICATION_PATH = "system.web/authentication";
        private const string COMPILATION_PATH = "system.web/compilation";
        private const string CUSTOM_ERROR_PATH = "system.web/customErrors";
        private const string HTTP_RUNTIME_PATH = "system.web/httpRuntime";
        private const string HTTP_COOKIE_PATH = "system.web/httpCookies";
        private const string MEMBERSHIP_PATH = "system.web/membership";
        private const string PAGES_PATH = "system.web/pages";
        private const string ROLE_MANAGER_PATH = "system.web/roleManager";
        private const string SESSION_STATE_PATH = "system.web/sessionState";

        // Define well-known XPath strings - WCF
        private const string SERVICE_MODEL_PATH = "system.serviceModel";

        // Define well-known XPath strings - trace
        private const string TRACE_PATH = "system.web/trace";

        // Define well-known XPath strings - trust
        private const string TRUST_PATH = "system.web/trust";
    

        // Define well-known XPath strings - authorization
        private const string AUTHORIZATION_XMLPATH = "/configuration/system.web/authorization";
       
        // Define well-known XPath strings - compilation
        private const string COMPILATION_XMLPATH = "/configuration/system.web/compilation";

        // Define well-known XPath strings - connection strings
        private const string CONN_STRING_XMLPATH = "/configuration/connectionStrings";

      
        // Define well-known XPath strings - custom errors
        private const string CUSTOM_ERROR_XMLPATH = "/configuration/system.web/customErrors";

        // Define well-known XPath strings - forms auth
        private const string FORMS_AUTH_XMLPATH = "/configuration/system.web/authentication/forms";

        // Define well-known XPath strings - http cookies
        private const string HTTP_COOKIE_XMLPATH = "/configuration/system.web/httpCookies";

        // Define well-known XPath strings - http runtime
        private const string HTTP_RUNTIME_XMLPATH = "/configuration/system.web/httpRuntime";

        // Define well-known XPath strings - location
        private const string LOCATION_XMLPATH = "/configuration/location";

        // Define well-known XPath strings - membership
        private const string MEMBERSHIP_XMLPATH = "/configuration/system.web/membership";

        // Define well-known XPath strings - pages
        private const string PAGES_XMLPATH = "/configuration/system.web/pages";

        // Define well-known XPath strings - role manager
        private const string ROLE_MANAGER_XMLPATH = "/configuration/system.web/roleManager";

        // Define well-known XPath strings - WCF
        private const string SERVICE_MODEL_XMLPATH = "/configuration/system.serviceModel";

        // Define well-known XPath strings - session state
        private const string SESSION_STATE_PATH_XMLPATH = "/configuration/system.web/sessionState";

        // Define well-known XPath strings - trace
        private const string TRACE_XMLPATH = "/configuration/system.web/trace";


        private bool _isRootWebConfig;
        private bool _isLocationConfig;
        private string _locationPath;
        private string _virtualPath;
        private string _filePath;
        /// <summary>
        /// The typed view; the raw XML below is always read from this configuration's file path, so
        /// a location wrapper reads the whole containing file.
        /// </summary>
        protected Configuration _webConfig;

        /// <summary>
        /// Both raw-XML fields are filled on first use and then reused; a failed read leaves them
        /// null, and the read is retried on the next call.
        /// </summary>
        private string _xmlContents;
        private XmlDocument _xmlDoc;

        public virtual WebConfigWrapper ParentConfig
        {
            get;
            set;
        }

        public virtual string GetXmlContents()
        {
            // Read errors are logged and yield null, which callers treat as having no XML.
            if (_xmlContents == null && System.IO.File.Exists(_webConfig.FilePath))
            {
                try
                {
                    _xmlContents = System.IO.File.ReadAllText(_webConfig.FilePath);
                }
                catch (Exception ex)
                {
                    Logging.LogError("Error reading contents from config file \"{0}\": {1}", _webConfig.FilePath, ex);
                }
            }
            return _xmlContents;
        }

        // Defaults to 4.0
        public Version FrameworkVersion { get; set; } = new Version(4, 0, 0, 0);

        /// <summary>
        /// Leaves every field null; only usable where members are overridden, since the base
        /// methods dereference the configuration.
        /// </summary>
        public WebConfigWrapper()
        {
        }

        public WebConfigWrapper(String configFilePath, String virtualPath, Boolean isRootWebConfig)
        {
            _isRootWebConfig = isRootWebConfig;
            _isLocationConfig = false;
            _virtualPath = CreateVirtualPath(virtualPath);

            WebConfigurationFileMap webConfigurationFileMap = new WebConfigurationFileMap();
            // Maps the virtual path onto the file's folder as an application root, so the
            // configuration system opens that folder's web.config at that path.
            VirtualDirectoryMapping vDirMapping = new VirtualDirectoryMapping(Path.GetDirectoryName(configFilePath), true, "web.config");
            webConfigurationFileMap.VirtualDirectories.Add(_virtualPath, vDirMapping);

            // Mono's OpenMappedWebConfiguration reads the mapped web.config only inside a hosted
            // application, so under Mono the file is opened as a mapped configuration file.
            _webConfig = Type.GetType("Mono.Runtime") == null
                ? WebConfigurationManager.OpenMappedWebConfiguration(webConfigurationFileMap, _virtualPath)
                : ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = configFilePath }, ConfigurationUserLevel.None);
            _filePath = _webConfig.FilePath;
        }

        /// <summary>
        /// For a location block: reuses an already opened configuration and records the location
        /// path instead of opening a file.
        /// </summary>
        public WebConfigWrapper(Configuration configuration, String virtualPath, String locationPath)
        {
            _isRootWebConfig = false;
            _isLocationConfig = true;
            _locationPath = locationPath;
            _virtualPath = CreateVirtualPath(virtualPath);
            _webConfig = configuration;
            _filePath = _webConfig.FilePath;
        }

        /// <summary>
        /// Keeps everything from the second slash onward and appends the file name; input without a
        /// trailing slash falls back to the root. Examples: "/app/sub/" gives "/sub/web.config",
        /// "/app/" gives "/web.config", "/app" gives "/web.config".
        /// </summary>
        private static string CreateVirtualPath(String virtualPath)
        {
            if (virtualPath.EndsWith("/"))
            {
                var ind = virtualPath.IndexOf("/", 1);
                if (ind > 0)
                {
                    return virtualPath.Substring(ind) + "web.config";
                }

            }
            return "/web.config";
        }

        public virtual Boolean IsApplicationRootWebConfig()
        {
            return _isRootWebConfig;
        }

        public virtual Boolean IsLocationWebConfig()
        {
            return _isLocationConfig;
        }

        public virtual string GetLocationPath()
        {
            return _locationPath;
        }

        public virtual String GetFilePath()
        {
            return _filePath;
        }

        public virtual String GetVirtualFilePath()
        {
            return _virtualPath;
        }

        /// <summary>
        /// Creates a new wrapper on every call, so callers that need it twice get two wrappers over
        /// the same collection.
        /// </summary>
        public virtual LocationsConfigWrapper GetLocations()
        {
            return new LocationsConfigWrapper(_webConfig.Locations);
        }

        public virtual CustomErrorsSection GetCustomErrorsSection()
        {
            return _webConfig.GetSection(CUSTOM_ERROR_PATH) as CustomErrorsSection;
        }

        public virtual PagesSection GetPagesSection()
        {
            return _webConfig.GetSection(PAGES_PATH) as PagesSection;
        }

        public virtual HttpRuntimeSection GetHttpRuntimeSection()
        {
            return _webConfig.GetSection(HTTP_RUNTIME_PATH) as HttpRuntimeSection;
        }

        public virtual TraceSection GetTraceSection()
        {
            return _webConfig.GetSection(TRACE_PATH) as TraceSection;
        }

        public virtual CompilationSection GetCompilationSection()
        {
            return _webConfig.GetSection(COMPILATION_PATH) as CompilationSection;
        }

        public virtual SessionStateSection GetSessionStateSection()
        {
            return _webConfig.GetSection(SESSION_STATE_PATH) as SessionStateSection;
        }

        public virtual AuthorizationSection GetAuthorizationSection()
        {
            return _webConfig.GetSection(AUTHORIZATION_PATH) as AuthorizationSection;
        }

        public virtual AuthenticationSection GetAuthenticationSection()
        {
            return _webConfig.GetSection(AUTHENTICATION_PATH) as AuthenticationSection;
        }

        public virtual FormsAuthenticationConfiguration GetFormsConfiguration()
        {
            AuthenticationSection authenticationSection = GetAuthenticationSection();

            // Assumes the authentication section is present; a null section throws here and is
            // handled by the rule loop's catch.
            return authenticationSection.Forms;
        }

        public virtual HttpCookiesSection GetHttpCookiesSection()
        {
            return _webConfig.GetSection(HTTP_COOKIE_PATH) as HttpCookiesSection;
        }

        public virtual ConnectionStringsSection GetConnectionStringsSection()
        {
            return _webConfig.ConnectionStrings;
        }

        public virtual MembershipSection GetMembershipSection()
        {
            return _webConfig.GetSection(MEMBERSHIP_PATH) as MembershipSection;
        }

        public virtual RoleManagerSection GetRoleManagerSection()
        {
            return _webConfig.GetSection(ROLE_MANAGER_PATH) as RoleManagerSection;
        }

        /// <summary>
        /// The group is only requested when the file itself has a system.serviceModel element;
        /// otherwise null is returned, even if a parent config defines it.
        /// </summary>
        public virtual ServiceModelSectionGroup GetServiceModelSectionGroup()
        {
            if (VerifyHasNodeByFileRead(SectionName.ServiceModel))
            {
                return _webConfig.GetSectionGroup(SERVICE_MODEL_PATH) as ServiceModelSectionGroup;
            }

            return null;
        }

        public virtual TrustSection GetTrustSection()
        {
            return _webConfig.GetSection(TRUST_PATH) as TrustSection;
        }

        private XmlDocument GetXmlDoc()
        {
            if (_xmlDoc == null)
            {
                string xmlContents = GetXmlContents();
                if (!String.IsNullOrEmpty(xmlContents))
                {
                    // Parsing goes through the shared reader factory; an empty or unreadable file
                    // leaves the document null, and every by-file-read check then returns false or
                    // empty.
                    using (XmlReader xmlReader = XmlUtils.CreateSafeXmlReader(xmlContents))
                    {
                        _xmlDoc = new XmlDocument();
                        _xmlDoc.Load(xmlReader);
                    }
                }
            }

            return _xmlDoc;
        }

        /// <summary>
        /// Checks only this file's own XML, not inherited configuration. Parse or XPath errors are
        /// logged and reported as absent.
        /// </summary>
        public virtual Boolean VerifyHasNodeByFileRead(SectionName sectionName)
        {
            Boolean verifiedNode = false;
            try
            {
                XmlDocument xmlDoc = GetXmlDoc();
                if (xmlDoc != null)
                {
                    XmlNode node = SelectNodeForSection(xmlDoc, sectionName);

                    if (node != null)
                    {
                        verifiedNode = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogWarning("Failed to VerifyHasNode for config section: {0}, path: {1} with error: {2}", sectionName, _webConfig.FilePath, ex);
            }

            return verifiedNode;
        }

        /// <summary>
        /// True for any non-empty string; the content is not parsed.
        /// </summary>
        public virtual Boolean VerifyHasNode(String xmlContents)
        {
            Boolean verifiedNode = false;

            if (!String.IsNullOrEmpty(xmlContents))
            {
                return true;
            }

            return verifiedNode;
        }

        /// <summary>
        /// Reads the attribute from the document's first child, so xmlContents must start with the
        /// element itself, without an XML declaration or leading comment. Non-integer values give
        /// false; equal to the threshold gives false.
        /// </summary>
        public virtual Boolean VerifyAttributeValueIsGreaterThan(String xmlContents, Int32 thresholdValue, String attributeName)
        {
            Boolean verifiedValue = false;
            if (!String.IsNullOrEmpty(xmlContents))
            {
                using (XmlReader xmlReader = XmlUtils.CreateSafeXmlReader(xmlContents))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(xmlReader);

                    XmlAttribute attribute = SelectAttributeForNode(xmlDoc.FirstChild, attributeName);
                    if (attribute != null)
                    {
                        Int32 o;
                        if (Int32.TryParse(attribute.Value, out o))
                        {
                            if (o > thresholdValue)
                            {
                                verifiedValue = true;
                            }
                        }
                    }
                }
            }

            return verifiedValue;
        }

        /// <summary>
        /// Returns false both when the value matches and when the attribute or section is missing,
        /// so absence never counts as "different".
        /// </summary>
        public virtual Boolean VerifyAttributeValueIsNotByFileRead(SectionName sectionName, String attributeName, String attributeValue)
        {
            try
            {
                XmlDocument xmlDoc = GetXmlDoc();
                if (xmlDoc != null)
                {
                    XmlAttribute attribute = SelectAttributeForNode(SelectNodeForSection(xmlDoc, sectionName), attributeName);
                    if (attribute != null)
                    {
                        // The case-insensitive compare treats "True" and "true" as equal.
                        return String.Compare(attribute.Value, attributeValue, true) != 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogWarning("Failed to VerifyAttributeValue for attribute: {0}, value: {1}, path: {2} with error: {3}", attributeName, attributeValue, _webConfig.FilePath, ex);
            }

            return false;
        }
        /// <summary>
        /// Case-insensitive equality; a missing section, missing attribute or parse error all give
        /// false.
        /// </summary>
        public virtual Boolean VerifyAttributeValueByFileRead(SectionName sectionName, String attributeName, String attributeValue)
        {
            try
            {
                XmlDocument xmlDoc = GetXmlDoc();
                if (xmlDoc != null)
                {
                    XmlAttribute attribute = SelectAttributeForNode(SelectNodeForSection(xmlDoc, sectionName), attributeName);
                    if (attribute != null)
                    {
                        return String.Compare(attribute.Value, attributeValue, true) == 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogWarning("Failed to VerifyAttributeValue for attribute: {0}, value: {1}, path: {2} with error: {3}", attributeName, attributeValue, _webConfig.FilePath, ex);
            }

            return false;
        }

        public virtual Boolean VerifyAttributeValueIsNot(String xmlContents, String attributeName, String attributeValue)
        {
            return VerifyAttributeValue(xmlContents, attributeName, attributeValue, VerifyMode.AttributeIsAnythingExceptValue);
        }

        public virtual Boolean VerifyAttributeValue(String xmlContents, String attributeName, String attributeValue)
        {
            return VerifyAttributeValue(xmlContents, attributeName, attributeValue, VerifyMode.AttributeIsExactMatchForValue);
        }

        /// <summary>
        /// Like VerifyAttributeValueIsGreaterThan, reads the attribute from the first child node; a
        /// missing attribute gives false in both modes.
        /// </summary>
        private Boolean VerifyAttributeValue(String xmlContents, String attributeName, String attributeValue, VerifyMode mode)
        {
            Boolean verifiedValue = false;

            try
            {
                if (!String.IsNullOrEmpty(xmlContents))
                {
                    using (XmlReader xmlReader = XmlUtils.CreateSafeXmlReader(xmlContents))
                    {
                        XmlDocument xmlDoc = new XmlDocument();
                        xmlDoc.Load(xmlReader);

                        XmlAttribute attribute = SelectAttributeForNode(xmlDoc.FirstChild, attributeName);
                        if (attribute != null)
                        {
                            switch (mode)
                            {
                                case VerifyMode.AttributeIsExactMatchForValue:
                                    verifiedValue = String.Compare(attribute.Value, attributeValue, true) == 0;
                                    break;
                                case VerifyMode.AttributeIsAnythingExceptValue:
                                    verifiedValue = String.Compare(attribute.Value, attributeValue, true) != 0;
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogWarning("Failed to VerifyAttributeValue for attribute: {0}, value: {1}, path: {2} with error: {3}", attributeName, attributeValue, _webConfig.FilePath, ex);
            }

            return verifiedValue;
        }

        /// <summary>
        /// Null-tolerant so callers can pass a section lookup that found nothing.
        /// </summary>
        private static XmlAttribute SelectAttributeForNode(XmlNode node, String attributeName)
        {
            if (node != null)
            {
                if (node.Attributes != null)
                {
                    return node.Attributes[attributeName];
                }
            }

            return null;
        }

        /// <summary>
        /// Returns an empty string, not null, when the section is absent or cannot be read.
        /// </summary>
        public virtual String GetNodeInnerXml(SectionName sectionName)
        {
            String returnValue = String.Empty;
            try
            {
                XmlDocument xmlDoc = GetXmlDoc();
                if (xmlDoc != null)
                {
                    XmlNode node = SelectNodeForSection(xmlDoc, sectionName);

                    if (node != null)
                    {
                        returnValue = node.InnerXml;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogWarning("Failed to VerifyHasNode for config section: {0}, path: {1} with error: {2}", sectionName, _webConfig.FilePath, ex);
            }

            return returnValue;
        }

        /// <summary>
        /// xmlPath is any XPath against the whole file; an invalid expression is logged and gives
        /// null.
        /// </summary>
        public virtual XmlNode SelectNodeForPath(String xmlPath)
        {
            XmlNode retVal = null;
            try
            {
                XmlDocument xmlDoc = GetXmlDoc();
                if (xmlDoc != null)
                {
                    retVal = xmlDoc.SelectSingleNode(xmlPath);
                }
            }
            catch (Exception ex)
            {
                Logging.LogWarning("Failed to SelectNodeForPath for path {0} in config path: {1} with error: {2}", xmlPath, _webConfig.FilePath, ex);
            }

            return retVal;
        }

        public virtual XmlNode GetNodeForSection(SectionName section)
        {
            XmlNode retVal = null;

            try
            {
                XmlDocument xmlDoc = GetXmlDoc();
                if (xmlDoc != null)
                {
                    retVal = SelectNodeForSection(xmlDoc, section);
                }
            }
            catch (Exception ex)
            {
                Logging.LogWarning("Failed to SelectNodeForSection {0} in config path: {1} with error: {2}", section, _webConfig.FilePath, ex);
            }

            return retVal;
        }

        /// <summary>
        /// Each lookup returns the first match only, and section names with no case here give null.
        /// Paths are absolute from the configuration root, so sections nested inside location
        /// elements are not found.
        /// </summary>
        private static XmlNode SelectNodeForSection(XmlDocument xmlDoc, SectionName sectionName)
        {
            XmlNode retVal = null;
            switch (sectionName)
            {
                case SectionName.Authorization:
                    retVal = xmlDoc.SelectSingleNode(AUTHORIZATION_XMLPATH);
                    break;
                case SectionName.Compilation:
                    retVal = xmlDoc.SelectSingleNode(COMPILATION_XMLPATH);
                    break;
                case SectionName.ConnectionStrings:
                    retVal = xmlDoc.SelectSingleNode(CONN_STRING_XMLPATH);
                    break;
                case SectionName.CustomErrors:
                    retVal = xmlDoc.SelectSingleNode(CUSTOM_ERROR_XMLPATH);
                    break;
                case SectionName.HttpRuntime:
                    retVal = xmlDoc.SelectSingleNode(HTTP_RUNTIME_XMLPATH);
                    break;
                case SectionName.Pages:
                    retVal = xmlDoc.SelectSingleNode(PAGES_XMLPATH);
                    break;
                case SectionName.SessionState:
                    retVal = xmlDoc.SelectSingleNode(SESSION_STATE_PATH_XMLPATH);
                    break;
                case SectionName.FormsAuth:
                    retVal = xmlDoc.SelectSingleNode(FORMS_AUTH_XMLPATH);
                    break;
                case SectionName.HttpCookies:
                    retVal = xmlDoc.SelectSingleNode(HTTP_COOKIE_XMLPATH);
                    break;
                case SectionName.Location:
                    retVal = xmlDoc.SelectSingleNode(LOCATION_XMLPATH);
                    break;
                case SectionName.Membership:
                    retVal = xmlDoc.SelectSingleNode(MEMBERSHIP_XMLPATH);
                    break;
                case SectionName.RoleManager:
                    retVal = xmlDoc.SelectSingleNode(ROLE_MANAGER_XMLPATH);
                    break;
                case SectionName.ServiceModel:
                    retVal = xmlDoc.SelectSingleNode(SERVICE_MODEL_XMLPATH);
                    break;
                case SectionName.Trace:
                    retVal = xmlDoc.SelectSingleNode(TRACE_XMLPATH);
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// Returns the first occurrence of sectionXml in the file as numbered lines: the line
        /// before, the lines it spans, and one line after. If sectionXml is empty or not found
        /// verbatim in the file, it is returned unchanged.
        /// </summary>
        public String CreateSnippet(String sectionXml)
        {
            if (String.IsNullOrEmpty(sectionXml))
            {
                return sectionXml;
            }

            String xmlContents = GetXmlContents();
            if (String.IsNullOrEmpty(xmlContents))
            {
                return sectionXml;
            }

            int sectionPos = xmlContents.IndexOf(sectionXml);
            if (sectionPos == -1)
            {
                return sectionXml;
            }

            // Splitting on '\n' and adding 1 per line keeps offset aligned with character
            // positions in the original text; any '\r' stays counted in the line length and is
            // only removed from the output.
            String[] parts = xmlContents.Split('\n');
            StringBuilder sb = null;
            String priorLine = null;

            // offset is the position just past the current line. For lines of 10 and 20
            // characters, offset is 11 after the first and 32 after the second.
            int offset = 0;
            int lineCount = 1;
            int end = sectionPos + sectionXml.Length;

            Boolean foundEnd = false;
            foreach (String s in parts)
            {
                offset += s.Length + 1;
                // The flag is set on the last overlapping line, so exactly one trailing context
                // line is added before stopping.
                if (foundEnd)
                {
                    if (sb == null)
                    {
                        sb = new StringBuilder();
                    }
                    sb.AppendLine(lineCount.ToString() + ": " + s.Replace("\r", String.Empty));
                    break;
                }

                if (offset < sectionPos)
                {
                    priorLine = s.Replace("\r", String.Empty);
                }
                else
                {
                    if (sb == null)
                    {
                        sb = new StringBuilder(sectionXml.Length);
                        if (priorLine != null)
                        {
                            // The context line before the match is numbered one less than the
                            // first matched line.
                            sb.AppendLine((lineCount - 1).ToString() + ": " + priorLine);
                        }
                    }
                    sb.AppendLine(lineCount.ToString() + ": " + s.Replace("\r", String.Empty));
                }

                // Strictly greater, so a section ending exactly at a line break also takes in the
                // next line before the trailing context.
                if (offset > end)
                {
                    foundEnd = true;
                }

                lineCount++;
            }

            if (sb == null || sb.Length == 0)
            {
                return sectionXml;
            }

            return sb.ToString();
        }
    }
}
