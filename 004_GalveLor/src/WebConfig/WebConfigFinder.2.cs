using DalteNo.Logs;
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security;

namespace GalveLor.WebConfig
{
    /// <summary>
    /// Collects the root web.config and any web.config in the given subdirectories, linking each
    /// subfolder config to the nearest loaded parent directly above it.
    /// </summary>
    public static class WebConfigFinder
    {
        private const String webConfig = "web.config";
        
        /// <summary>
        /// These attributes let the AccessViolationException catches below actually run; without
        /// them the runtime would not deliver that exception to managed code.
        /// </summary>
        [SecurityCritical]
        [HandleProcessCorruptedStateExceptions]
        public static List<WebConfigWrapper> GetWebConfigsForApp(string physicalPath, string virtualPath, List<string> appSubdirectories)
        {
            List<WebConfigWrapper> webConfigs = new List<WebConfigWrapper>();
            // An empty list means nothing is analyzed and the caller sees no findings for this
            // application.
            if (!Directory.Exists(physicalPath))
            {
                Logging.LogWarning("Application directory removed from file system but still reported by IIS.  Web.config not analyzed. {0}", physicalPath);
                return webConfigs;
            }

            var webConfigPath = Path.Combine(physicalPath, webConfig);
            if (File.Exists(webConfigPath))
            {
                // Add the root web.config, which may or may not match the virtual path for the location passed in
                try
                {
                    // The root config is marked as root and keeps the application's virtual path
                    // unchanged.
                    webConfigs.Add(new WebConfigWrapper(webConfigPath, virtualPath, true));
                }
                catch (AccessViolationException ex)
                {
                    Logging.LogError("Access Violation opening root configuration \"{0}\": {1}", webConfigPath, ex);
                }
                catch (Exception ex)
                {
                    Logging.LogError("Exception opening root configuration \"{0}\": {1}", webConfigPath, ex);
                }
            }

            // Add any configs discovered in other directories under the app root
            var directoryConfigFileMap = new Dictionary<string, WebConfigWrapper>();
            // Entries are used as raw prefixes, so each must be a full path ending in a directory
            // separator, or the file name would be glued onto the folder name.
            foreach (string dir in appSubdirectories)
            {
                var currentWebConfigPath = dir + webConfig;
                if (File.Exists(currentWebConfigPath))
                {
                    try
                    {
                        WebConfigWrapper webConfigWrapper = CreateWebConfigWrapperForChildDirWebConfig(physicalPath, virtualPath, dir, currentWebConfigPath);

                        // Parents are resolved as each child is processed, so the map may already
                        // hold a parent loaded earlier in the loop.
                        WebConfigWrapper parentConfig = GetParentWebConfig(physicalPath, virtualPath, dir, appSubdirectories, directoryConfigFileMap);
                        if (parentConfig != null)
                        {
                            webConfigWrapper.ParentConfig = parentConfig;
                        }

                        webConfigs.Add(webConfigWrapper);
                        // Stored under the same trailing-separator key that GetParentWebConfig
                        // builds, so later children find it.
                        directoryConfigFileMap[dir] = webConfigWrapper;
                    }
                    catch (AccessViolationException ex)
                    {
                        Logging.LogError("Access Violation opening location configuration \"{0}\": {1}", currentWebConfigPath, ex);
                    }
                    catch (Exception ex)
                    {
                        Logging.LogError("Exception opening location configuration \"{0}\": {1}", currentWebConfigPath, ex);
                    }
                }
            }

            return webConfigs;
        }

        /// <summary>
        /// Looks one level up only. A parent is found only if it was already loaded or is itself in
        /// the subdirectory list with a web.config; the root config is never returned as a parent.
        /// </summary>
        private static WebConfigWrapper GetParentWebConfig(String physicalPath, String virtualPath, string dir, List<string> appSubdirectories, Dictionary<string, WebConfigWrapper> directoryConfigFileMap)
        {
            WebConfigWrapper parentConfig = null;
            DirectoryInfo di = new DirectoryInfo(dir);
            // The trailing backslash matches the key format used for subdirectory entries; for
            // "C:\site\a\b\" DirectoryInfo.Parent gives "C:\site\a", so the key is "C:\site\a\".
            var parentDir = di.Parent.FullName + "\\";
            if (directoryConfigFileMap.ContainsKey(parentDir))
            {
                parentConfig = directoryConfigFileMap[parentDir];
            }
            else if (appSubdirectories.Contains(parentDir))
            {
                var parentWebConfigPath = parentDir + webConfig;
                if (File.Exists(parentWebConfigPath))
                {
                    try
                    {
                        parentConfig = CreateWebConfigWrapperForChildDirWebConfig(physicalPath, virtualPath, parentDir, parentWebConfigPath);
                        // Cached so the same parent is not opened again; when its own directory is
                        // reached later, the main loop replaces this entry.
                        directoryConfigFileMap[parentDir] = parentConfig;
                    }
                    catch (Exception ex)
                    {
                        // Logged only at debug level, since the parent directory is opened again
                        // and reported on its own when the loop reaches it.
                        Logging.LogDebug("Exception opening 'parent' configuration \"{0}\": {1}", parentWebConfigPath, ex);
                    }
                }
            }
            return parentConfig;
        }

        /// <summary>
        /// Requires dir to start with physicalPath; the remainder becomes the virtual suffix with
        /// backslashes turned into forward slashes.
        /// </summary>
        private static WebConfigWrapper CreateWebConfigWrapperForChildDirWebConfig(string physicalPath, string virtualPath, string dir, string physPath)
        {
            string relativePath = dir.Remove(0, physicalPath.Length);
            string virtual_path = virtualPath + "/" + relativePath;
            virtual_path = virtual_path.Replace("\\", "/");

            return new WebConfigWrapper(physPath, virtual_path, false);
        }
    }
}
