/*
 * Looks for crossdomain.xml at the web server root and, if the file exists and has content,
 * returns the injected analyzer's finding for its text. The server root comes from cutting the
 * application's virtual path length off the end of its physical path. Any failure returns null: no
 * virtual path, an exception, or a missing or empty file. File and hosting access go through
 * injected wrappers, so each can be replaced.
 */
namespace LanlaTra.AspNet.Product.Assess.FileAnalysis.ServerFile
{
    using System;
    using System.IO;

    using DalteNo.Wrappers;
    using LanlaTra.AspNet.Utilities;
    using LanlaTra.Model.Trace;

    using Common.Logs;
    using NLog;

    public class OverlyPermissiveCrossDomainPolicyRule : IServerFileRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("OverlyPermissiveCrossDomainPolicyRule");

        private readonly IFileWrap _file;
        private readonly IHostingEnvironmentWrap _hostingEnvironment;
        private readonly ICrossDomainPolicyAnalyzer _crossDomainPolicyAnalyzer;

        /// <summary>
        /// Same name as the finding that CrossDomainPolicyAnalyzer creates.
        /// </summary>
        public string Id => "overly-permissive-cross-domain-policy";

        public OverlyPermissiveCrossDomainPolicyRule(IFileWrap file, IHostingEnvironmentWrap hostingEnvironment, ICrossDomainPolicyAnalyzer crossDomainPolicyAnalyzer)
        {
            _file = file;
            _hostingEnvironment = hostingEnvironment;
            _crossDomainPolicyAnalyzer = crossDomainPolicyAnalyzer;
        }

        public FindingSensors Analyze()
        {
            // When TryGetServerRootPath returns false, the path is left null; when it returns
            // true, Substring has produced a non-null string.
            if (TryGetServerRootPath(out var serverRootPath) && serverRootPath != null)
            {
                var path = Path.Combine(serverRootPath, "crossdomain.xml");
                Logger.Trace("Checking for cross domain policy file at: " + path);

                if (_file.Exists(path))
                {                    
                    // An empty file is treated like a read failure, so the analyzer never receives
                    // empty text.
                    if (TryGetFileContents(path, out var fileContents) && fileContents != null)
                    {
                        return _crossDomainPolicyAnalyzer.Analyze(fileContents);
                    }
                }
                else
                {
                    Logger.Trace("Cross domain policy file NOT found at: " + path + ". Skipping analysis.");
                }
            }
            return null;
        }

        private bool TryGetServerRootPath(out string serverRootPath)
        {                       
            serverRootPath = null;
            try
            {
                var appPhysicalPath = _hostingEnvironment.ApplicationPhysicalPath;
                var appVirtualPath = _hostingEnvironment.ApplicationVirtualPath;
                if (appVirtualPath == null)
                {
                    return false;
                }

                // Only the lengths are used; the strings are never compared. Example: physical
                // "C:\site\app" (11) minus virtual "/app" (4) gives 7, so the root is "C:\site"
                // and the file checked is "C:\site\crossdomain.xml". A virtual path longer than
                // the physical path makes the length negative, so Substring throws, and the catch
                // below returns false.
                var length = appPhysicalPath.Length - appVirtualPath.Length;
                serverRootPath = appPhysicalPath.Substring(0, length);
                Logger.Trace($"Server Root Path '{serverRootPath}' derived from app path:'{appPhysicalPath}' and virtualPath '{appVirtualPath}'");

                return true;
            }
            catch (Exception e)
            {
                Logger.Warn("Error determining server root path. Rule will not execute. Error: " + e.Message);
            }

            return false;
        }

        private bool TryGetFileContents(string filePath, out string fileContents)
        {
            try
            {
                fileContents = _file.ReadAllText(filePath);
                if (string.IsNullOrEmpty(fileContents))
                {
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                Logger.Warn($"Error reading file contents from '{filePath}'. Rule will not execute. Error: " + e.Message);
            }
            
            // Reached only after an exception; the out parameter must still be assigned before
            // returning.
            fileContents = null;
            return false;
        }
    }
}
