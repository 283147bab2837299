using DalteNo.Logs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security;

namespace GalveLor.WebConfig
{
    public static class WebConfigFinder
    {
        private const string webConfigName = "web.config";

        /// <summary>
        /// Lets AccessViolationException raised while opening broken configs be caught below
        /// instead of ending the process.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static List<WebConfigWrapper> GetWebConfigsForApp(string physicalPath, string virtualPath, List<string> appSubdirectories)
        {
            var webConfigs = new List<WebConfigWrapper>();
            // IIS may still report an app whose folder has been deleted; an empty list is returned
            // instead of an error.
            if (!Directory.Exists(physicalPath))
            {
                Logging.LogWarning(
                    $"Application directory removed from file system but still reported by IIS.  Web.config not analyzed. {physicalPath}");
                return webConfigs;
            }

            string rootConfigfilePath = Path.Combine(physicalPath, webConfigName);
            if (File.Exists(rootConfigfilePath))
            {
                try
                {
                    // A root config that fails to open is logged and skipped, and the
                    // subdirectories are still scanned.
                    webConfigs.Add(new WebConfigWrapper(rootConfigfilePath, virtualPath));
                }
                catch (AccessViolationException exception)
                {
                    Logging.LogError(
                           $"Access Violation opening root configuration \"{rootConfigfilePath}\": {exception}");
                }
                catch (Exception exception)
                {
                    Logging.LogError(
                           $"Exception opening root configuration \"{rootConfigfilePath}\": {exception}");
                }
            }

            // We'll collect the directory config objects here as we read them, both so we don't have
            // to double-read any configs, and so we can link them up to their parent configs.
            var dirTable = new Dictionary<string, WebConfigWrapper>();

            foreach (var dirPath in appSubdirectories)
            {
                // Plain concatenation, so every subdirectory path must end with a backslash.
                string configfilePath = dirPath + webConfigName;
                if (!File.Exists(configfilePath))
                {
                    continue;
                }

                try
                {
                    WebConfigWrapper webConfigWrapper = CreateDirConfig(physicalPath, virtualPath, dirPath, configfilePath);
                     // A parent is found only if it is the immediate parent directory and that
                     // directory is one of appSubdirectories; the root config is never linked as a
                     // parent.
                     WebConfigWrapper parent = FindDirWebConfig(physicalPath, virtualPath, dirPath,
                                                             appSubdirectories, dirTable);
                    if (parent != null)
                    {
                        webConfigWrapper.ParentConfig = parent;
                    }
                    webConfigs.Add(webConfigWrapper);
                    // Overwrites any parent entry made earlier by FindDirWebConfig, so later
                    // children link to this instance, not a duplicate.
                    dirTable[dirPath] = webConfigWrapper;
                }
                catch (AccessViolationException exception)
                {
                    Logging.LogError(
                           $"Access Violation opening location configuration \"{configfilePath}\": {exception}");
                }
                catch (Exception exception)
                {
                    Logging.LogError(
                           $"Exception opening location configuration \"{configfilePath}\": {exception}");
                }
            }
            return webConfigs;
        }

        /// <summary>
        /// Looks up an already-loaded web.config for a given directory.
        /// </summary>
        /// <remarks>
        /// This function makes the assumption that you will be performing this lookup a directory at a time, starting with the root path.
        /// </remarks>
        /// <param name="appPhysicalPath">The application physical path.  This is the top-level parent.</param>
        /// <param name="appVirtualPath">The application virtual path.  This is the top-level parent.</param>
        /// <param name="dirPath">The subpath you are looking for.</param>
        /// <param name="appSubdirectories">List of subdirectories in the application.</param>
        /// <param name="dirWebConfigTable">The dir web configuration table.  This gets populated as we go.</param>
        /// <returns>
        /// A reference to the configuration.
        /// </returns>
        private static WebConfigWrapper FindDirWebConfig(string appPhysicalPath, string appVirtualPath,
                                                                       string dirPath, List<string> appSubdirectories,
                                                                       Dictionary<string, WebConfigWrapper> dirWebConfigTable)
        {
            WebConfigWrapper wCnf = null;
            DirectoryInfo dirInfo = new DirectoryInfo(dirPath);
            // The trailing backslash matches the key form used in appSubdirectories and dirTable.
            string parentDirPath = dirInfo.Parent.FullName + @"\";

            if (dirWebConfigTable.ContainsKey(parentDirPath))
            {
                wCnf = dirWebConfigTable[parentDirPath];
            }
            else if (appSubdirectories.Contains(parentDirPath))
            {
                var configPath = parentDirPath + webConfigName;
                if (File.Exists(configPath))
                {
                    try
                    {
                        // A parent not yet processed is loaded early and cached, but it is not
                        // added to the result list here; that happens when the loop reaches it.
                        wCnf = CreateDirConfig(appPhysicalPath, appVirtualPath, parentDirPath, configPath);
                        dirWebConfigTable[parentDirPath] = wCnf;
                    }
                    catch (Exception exc)
                    {
                        // A parent that fails to load is logged only at debug level, and the child
                        // is kept without a parent.
                        Logging.LogDebug(() => $"Exception opening 'parent' configuration \"{configPath}\": {exc}");
                    }
                }
            }
            return wCnf;
        }

        private static WebConfigWrapper CreateDirConfig(string appPhysicalPath, string appVirtualPath, string dirPath, string configfilePath)
        {
            // Assumes dirPath begins with appPhysicalPath; for example "c:\site\" and
            // "c:\site\a\b\" give "a\b\".
            var appRelativeDirPath = dirPath.Remove(0, appPhysicalPath.Length);
            // With app virtual path "/app" that example gives "/app/a/b/"; a physical path without
            // a trailing separator yields a double slash.
            var dirVirtualPath = appVirtualPath + "/" + appRelativeDirPath;
            dirVirtualPath = dirVirtualPath.Replace(@"\", "/");
            // Subdirectory configs are created with the third argument false, unlike the root
            // config.
            return new WebConfigWrapper(configfilePath, dirVirtualPath, false);
        }
    }
}
