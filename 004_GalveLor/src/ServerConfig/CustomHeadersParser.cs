using System.Xml;

namespace GalveLor.ServerConfig
{
    using DalteNo.Utilities;
    using System;
    using System.Collections.Generic;

    using DalteNo.Constants;
#if NET451
    using DalteNo.TeamServerMessages.Finding;
    using GalveLor.WebConfig;
    using System.Xml;
    using DalteNo.Logs;
#endif

    /// <summary>
    /// Provides methods for parsing a xml config file and interpreting it's custom headers.
    /// The logic of this type is based upon the logic outlined here: 
    /// https://support.microsoft.com/en-us/help/2897396/this-custom-header-configuration-might-not-work-in-iis-8-0-or-in-vs
    /// </summary>
    public static class CustomHeadersParser
    {
        /// <summary>
        /// The xpath to the customHeaders element
        /// </summary>
        private const string CustomHeadersXpath = "configuration/system.webServer/httpProtocol/customHeaders";

#if NET451

        /// <summary>
        /// Parses the rawXml from a web.config or applicationHost.config file into a <see cref="CustomHeadersCollection"/>
        /// This method uses all the adds/removes/clears logic outlined here: 
        /// https://support.microsoft.com/en-us/help/2897396/this-custom-header-configuration-might-not-work-in-iis-8-0-or-in-vs
        /// </summary>
        /// <param name="xml">The web.config or applicationHost.config file raw xml</param>
        /// <param name="inheritedHeaders">Any inherited custom headers that should be used as a starting point to append to the given xml file's</param>
        /// <returns>An object consisting of the provided xml and any effective headers. URLScan rules are not applied</returns>
        public static CustomHeadersCollection ParseXmlIntoCustomHeaders(string xml, CustomHeadersCollection inheritedHeaders = null)
        {
            CustomHeadersCollection response = new CustomHeadersCollection(xml, inheritedHeaders);

            var xmlDoc = LoadFromXmlRawFormat(xml);

            if (xmlDoc == null)
            {
                return response;
            }

            var customHeadersNode = xmlDoc.SelectSingleNode(CustomHeadersXpath);
            if (customHeadersNode == null)
            {
                // nothing in this config file.
                return response;
            }

            // the parent node is httpProtocol. If httpProtocol is there, the parent is. Otherwise we'll defer to what was passed in
            response.Xml = customHeadersNode.ParentNode == null ? customHeadersNode.OuterXml : customHeadersNode.ParentNode.OuterXml;

            foreach (var childNode in customHeadersNode.ChildNodes)
            {
                XmlElement element = childNode as XmlElement;
                if (element == null)
                {
                    // we handle only explicit elements, not comments, CDATA, etc.
                    continue;
                }

                switch (element.Name.ToLowerInvariant())
                {
                    case "clear":
                        response.EffectiveHeaders.Clear();
                        break;

                    case "add":
                        if (!element.HasAttributes)
                        {
                            continue;
                        }

                        var name = element.GetAttribute("name");
                        var value = element.GetAttribute("value");
                        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(value))
                        {
                            continue;
                        }

                        response.EffectiveHeaders[name] = value;

                        break;

                    case "remove":
                        if (!element.HasAttributes)
                        {
                            continue;
                        }

                        var nameAttr = element.GetAttribute("name");
                        if (!string.IsNullOrWhiteSpace(nameAttr))
                        {
                            response.EffectiveHeaders.Remove(nameAttr);
                        }

                        break;
                }
            }

            return response;
        }

        private static XmlDocument LoadFromXmlRawFormat(string xmlRawFormat)
        {
            if (string.IsNullOrEmpty(xmlRawFormat))
            {
                return null;
            }

            using (var xmlReader = XmlUtils.CreateSafeXmlReader(xmlRawFormat))
            {
                var xmlDocument = new XmlDocument();
                xmlDocument.Load(xmlReader);
                return xmlDocument;
            }
        }
#endif
    }
}
