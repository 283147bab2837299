using DalteNo.Logs;
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.XPath;
using DalteNo.Wrappers;

namespace DalvaRia
{
    /// <summary>
    /// Reads IIS applicationHost.config and returns the physical path of every application's root
    /// virtual directory, so file analysis can tell sibling applications apart.
    /// </summary>
    public static class AppHostConfigParser
    {
        private const string APPHOST_SITE_PATH = @"configuration/system.applicationHost/sites/site/application";
        private const string VIRTUAL_DIRECTORY_REL_PATH = "virtualDirectory";
        private const string PATH_ATTRIBUTE = "/";
        private const string APP_POOL_ATTRIBUTE = "applicationPool";
        private const string PHYSICAL_PATH_ATTRIBUTE = "physicalPath";

        public static List<string> GetApplicationPaths(IFile fileWrapper, string appHostConfigPath)
        {
            List<string> paths = new List<string>();

            if (!fileWrapper.Exists(appHostConfigPath))
            {
                // Null (not empty) signals a missing file; the caller treats null and an empty
                // list the same way and falls back to the server path.
                return null;
            }

            try
            {
                var appHostConfigContents = fileWrapper.ReadAllText(appHostConfigPath);

                using (var reader = XmlUtils.CreateSafeXmlReader(appHostConfigContents))
                {
                    var xmlDoc = new XPathDocument(reader);
                    var navigator = xmlDoc?.CreateNavigator();
                    var siteNodes = navigator?.Select(APPHOST_SITE_PATH);
                    if (siteNodes != null && siteNodes.Count > 0)
                    {
                        while (siteNodes.MoveNext())
                        {
                            if (siteNodes.Current != null)
                            {
                                var node = siteNodes.Current;
                                // PATH_ATTRIBUTE is "/", which is not a valid attribute name, so
                                // this lookup yields an empty string; the value is only logged.
                                string path = node.GetAttribute(PATH_ATTRIBUTE, "");
                                string appPool = node.GetAttribute(APP_POOL_ATTRIBUTE, "");
                                var virtualDirectoryNode = node.SelectSingleNode(VIRTUAL_DIRECTORY_REL_PATH);
                                string physicalPath = null;
                                if (virtualDirectoryNode != null)
                                {
                                    physicalPath = virtualDirectoryNode.GetAttribute(PHYSICAL_PATH_ATTRIBUTE, "");
                                    // An application with no virtualDirectory child contributes
                                    // nothing, so the list can be shorter than the number of
                                    // application nodes.
                                    paths.Add(physicalPath);
                                }
                                Logging.LogVerbose("Path: {0} appPool: {1} physicalPath {2}", path, appPool, physicalPath);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Parse errors are logged, not rethrown; paths gathered before the failure are
                // still returned.
                Logging.LogError("Error parsing application host configuration file [{0}] - {1}", appHostConfigPath, e);
            }

            return paths;
        }
    }
}
