using DalteNo.Wrappers;
using DalteNo.Logs;
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.IO;

namespace GalveLor
{
    /// <summary>
    /// Gathers files once for the application and hands them by extension to the aspx, web.config
    /// and client-technology analyzers.
    /// </summary>
    public class FileAnalysisEngine : IFileAnalysisEngine
    {
        private readonly WebConfig.WebConfigAnalyzer _webConfigAnalyzer;
        private readonly IFile _fileWrap;

        public FileAnalysisEngine(IFile fileWrap)
        {
            _fileWrap = fileWrap;
            _webConfigAnalyzer = new WebConfig.WebConfigAnalyzer();
        }

        /// <summary>
        /// Performs analysis on the application.
        /// 
        /// Analysis is comprised of static file analysis of aspx and web.config files and
        /// client side technology used by the application.
        /// </summary>
        /// <param name="settings">Settings of the application to analyze</param>
        /// <returns>Findings and technologies discovered for the application</returns>
        public FileAnalysisResults AnalyzeApplication(FileAnalysisSettings settings)
        {
            var results = new FileAnalysisResults();
            // Null settings, analysis switched off or a missing directory all return empty results
            // rather than throwing.
            if (settings == null)
            {
                Logging.LogWarning("File analysis - AnalyzeApplication received null settings");
                return results;
            }
            if (!settings.ShouldBeAnalyzed)
            {
                return results;
            }
            if (!_fileWrap.IsDirectoryValid(settings.PhysicalPath))
            {
                return results;
            }

            try
            {
                var subdirectoryForApp = GetSubdirectoriesForApplication(settings.PhysicalPath, settings.ServerAppPaths);

                var allFiles = FindFiles(settings.PhysicalPath, subdirectoryForApp, "*");
                var aspxFiles = new List<FileWrapper>();
                var jsFiles = new List<FileWrapper>();
                var cssFiles = new List<FileWrapper>();
                var jarFiles = new List<FileWrapper>();
                var swfFiles = new List<FileWrapper>();

                // Extensions are compared lower-cased and each file goes to at most one list.
                foreach (var fileWrapper in allFiles)
                {
                    var lowerCaseFilePath = fileWrapper.GetFilePath().ToLower();
                    if (lowerCaseFilePath.EndsWith(".aspx"))
                    {
                        aspxFiles.Add(fileWrapper);
                    }
                    else if (lowerCaseFilePath.EndsWith(".js"))
                    {
                        jsFiles.Add(fileWrapper);
                    }
                    else if (lowerCaseFilePath.EndsWith(".css"))
                    {
                        cssFiles.Add(fileWrapper);
                    }
                    else if (lowerCaseFilePath.EndsWith(".swf"))
                    {
                        swfFiles.Add(fileWrapper);
                    }
                    else if (lowerCaseFilePath.EndsWith(".jar") || lowerCaseFilePath.EndsWith(".class"))
                    {
                        jarFiles.Add(fileWrapper);
                    }
                }

                if (settings.AssessmentEnabled)
                {
                    // Aspx findings are collected before web.config findings, both into the same
                    // list.
                    CollectSensorFindings(settings, aspxFiles, results.Findings);
                    _webConfigAnalyzer.CustomizeForApplicationRuleSettings(settings)
                        .AnalyzeApplicationWebConfigFiles(settings, subdirectoryForApp, results.Findings);
                }
                if (settings.InventoryEnabled)
                {
                    results.Technologies.AddRange(ClientTechnologyAnalyzer.AnalyzeJavascriptFiles(jsFiles));
                    results.Technologies.AddRange(ClientTechnologyAnalyzer.AnalyzeCssFiles(cssFiles));
                    results.Technologies.AddRange(ClientTechnologyAnalyzer.AnalyzeAppletFiles(jarFiles));
                    results.Technologies.AddRange(ClientTechnologyAnalyzer.AnalyzeFlashFiles(swfFiles));
                }
            }
            catch (Exception e)
            {
                Logging.LogError("Unexpected error while analyzing web.config files of {0}.  Error: {1}",
                    settings.PhysicalPath, e);
            }

            // Despite its name this list keeps the findings whose rule is enabled, dropping those
            // of disabled rules.
            var disabledFindings = new List<DalteNo.TeamServerMessages.Finding.FindingDTM>();
            foreach (var finding in results.Findings)
            {
                if (!settings.IsRuleDisabled(finding.RuleId))
                {
                    disabledFindings.Add(finding);
                }
            }
            results.Findings = disabledFindings;

            return results;
        }

        private void CollectSensorFindings(FileAnalysisSettings settings, List<FileWrapper> aspxFiles,
            List<DalteNo.TeamServerMessages.Finding.FindingDTM> findings)
        {
            var aspxAnalyzer = new AspxAnalyzer(settings);
            foreach (var aspxFile in aspxFiles)
            {
                findings.AddRange(aspxAnalyzer.AnalyzeFile(aspxFile));
            }
        }

        /// <summary>
        /// Find contents of application directory
        /// </summary>
        /// <param name="appPhysicalPath">Application physical file path</param>
        /// <param name="appSubdirectories">list of subdirectories</param>
        /// <param name="filter">Search filter. ie *.*   (*.aspx)</param>
        /// <returns>List<FileWrapper></returns>
        private List<FileWrapper> FindFiles(string appPhysicalPath, List<string> appSubdirectories, string filter)
        {
            // The root is listed on its own because the subdirectory list holds only directories
            // beneath it.
            var appFiles = _fileWrap.GetFiles(appPhysicalPath, filter, SearchOption.TopDirectoryOnly);
            var filePathList = new List<FileWrapper>();
            foreach (var file in appFiles)
            {
                // File contents can be read only when the file system wrapper is the concrete
                // FileWrap.
                filePathList.Add(new FileWrapper(file, appPhysicalPath, _fileWrap is FileWrap));
            }
            foreach (var subDirectoryPath in appSubdirectories)
            {
                foreach (var file in _fileWrap.GetFiles(subDirectoryPath, filter, SearchOption.TopDirectoryOnly))
                {
                    filePathList.Add(new FileWrapper(file, appPhysicalPath, _fileWrap is FileWrap));
                }
            }
            return filePathList;
        }

        /// <summary>
        /// Finds the subdirectories of an application. Excludes sub 'bin' or 'obj' directories.
        /// </summary>
        /// <param name="appPhysicalPath">Application physical file path</param>
        /// <param name="allServerAppPaths">List of all known physical application paths</param>
        /// <returns>List subdirectory paths</returns>
        private List<string> GetSubdirectoriesForApplication(string appPhysicalPath, List<string> allServerAppPaths)
        {
            var validDirectories = new List<string>();
            foreach (var fileDirectory in _fileWrap.GetDirectories(appPhysicalPath, "*", SearchOption.AllDirectories))
            {
                var directoryPath = fileDirectory;
                // A trailing backslash lets the "\obj\" and "\bin\" tests and the prefix tests
                // match a directory's own name.
                if (!directoryPath.EndsWith("\\"))
                {
                    directoryPath += "\\";
                }
                if (ShouldDirectoryBeIncludedForApp(directoryPath, appPhysicalPath, allServerAppPaths))
                {
                    validDirectories.Add(directoryPath);
                }
            }
            return validDirectories;
        }

        private static bool ShouldDirectoryBeIncludedForApp(string dirPath, string appPhysicalPath, List<string> allServerAppPaths)
        {
            // Any path segment named obj or bin is excluded at every depth, e.g.
            // "\app\lib\bin\x\".
            if (dirPath.Contains(@"\obj\") || dirPath.Contains((@"\bin\")))
            {
                return false;
            }
            return IsDirectoryNotPartOfASubApplication(dirPath, appPhysicalPath, allServerAppPaths);
        }

        /// <summary>
        /// Returns false when the directory lies under another server application that is not this
        /// one or one of its ancestors, so nested applications are analyzed separately.
        /// </summary>
        public static bool IsDirectoryNotPartOfASubApplication(string dirPath, string appBeingAnalyzedPhysicalPath, List<string> allServerAppPaths)
        {
            if (allServerAppPaths == null || allServerAppPaths.Count == 0)
            {
                return true;
            }
            foreach (var serverAppPath in allServerAppPaths)
            {
                // Plain prefix matching: a path "C:\site2" also counts as under "C:\site" unless
                // paths end with a separator.
                if (appBeingAnalyzedPhysicalPath != serverAppPath && !appBeingAnalyzedPhysicalPath.StartsWith(serverAppPath) &&
                    dirPath.StartsWith(serverAppPath))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
