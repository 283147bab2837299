namespace GalveLor
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using DalteNo.Logs;
    using DalteNo.TeamServerMessages.Finding;
    using DalteNo.Utilities;
    using DalteNo.Wrappers;
    using GalveLor.ServerConfig;
    using GalveLor.WebConfig;

    /// <summary>
    /// Core functionality for file analysis
    /// </summary>
    public class FileAnalysisEngine : IFileAnalysisEngine
    {
        private readonly WebConfigAnalyzer legacyWebConfigAnalyzer;

        private readonly IFile fileWrap;
        private readonly IApplicationHostConfig applicationHostConfig;
        private readonly ConfigVulnDuplicateDetector duplicateDetector;

        public FileAnalysisEngine( IFile fileWrap, IApplicationHostConfig applicationHostConfig,
            ConfigVulnDuplicateDetector duplicateDetector )
        {
            this.fileWrap = fileWrap;
            this.applicationHostConfig = applicationHostConfig;
            this.legacyWebConfigAnalyzer = new WebConfigAnalyzer( applicationHostConfig );
            this.duplicateDetector = duplicateDetector;
        }

        /// <summary>
        /// Executes the config analysis. If rules or inventory are not enabled, this method will
        /// return empty resultsdone.
        /// </summary>
        /// <param name="settings">An application settings object</param>
        /// <param name="appName">Name of the application</param>
        /// <param name="assessTags">Tags for the application</param>
        /// <returns>A files analysis Results object</returns>
        public FileAnalysisResults AnalyzeApplication( FileAnalysisSettings settings, string appName, string assessTags )
        {
            // Every early return below hands back these empty results.
            var results = new FileAnalysisResults();

            if ( settings is null )
            {
                Logging.LogWarning( "File analysis - AnalyzeApplication received null settings" );
                return results;
            }

            if ( !settings.ShouldBeAnalyzed )
            {
                return results;
            }

            if ( !this.fileWrap.IsDirectoryValid( settings.PhysicalPath ) )
            {
                return results;
            }

            try
            {
                // Only descendants of the root are listed here. Files in the root folder itself
                // are added separately by GetAllFiles.
                var allPhysicalPaths = GetAllPhysicalPaths( settings.PhysicalPath, settings.ServerAppPaths );
                var allFiles = this.GetAllFiles( settings.PhysicalPath, allPhysicalPaths, "*" );

                // this lists files by type so we are able to analyze them all after we've gathered them
                var aspxFiles = new List<FileWrapper>();
                var jsFiles = new List<FileWrapper>();
                var cssFiles = new List<FileWrapper>();
                var javaFiles = new List<FileWrapper>();
                var flashFiles = new List<FileWrapper>();
                foreach ( var fileInfo in allFiles )
                {
                    // The whole path is lowercased, so extension matching ignores case. A file
                    // lands in at most one list.
                    var lowerFile = fileInfo.GetFilePath().ToLower();

                    if ( lowerFile.EndsWith( ".aspx" ) )
                    {
                        aspxFiles.Add( fileInfo );
                    }
                    else if ( lowerFile.EndsWith( ".js" ) )
                    {
                        jsFiles.Add( fileInfo );
                    }
                    else if ( lowerFile.EndsWith( ".css" ) )
                    {
                        cssFiles.Add( fileInfo );
                    }
                    else if ( lowerFile.EndsWith( ".swf" ) )
                    {
                        flashFiles.Add( fileInfo );
                    }
                    else if ( lowerFile.EndsWith( ".jar" ) || lowerFile.EndsWith( ".class" ) )
                    {
                        javaFiles.Add( fileInfo );
                    }
                }

                // Assessment controls findings and inventory controls technologies. Each can run
                // without the other.
                if ( settings.AssessmentEnabled )
                {
                    this.AnalyzeApplicationAspxFiles( settings, aspxFiles, results.Findings );

                    this.legacyWebConfigAnalyzer.CustomizeForApplicationRuleSettings(settings,
                            this.applicationHostConfig)
                        .AnalyzeApplicationWebConfigFiles(settings, allPhysicalPaths, results.Findings);
                }

                if ( settings.InventoryEnabled )
                {
                    results.Technologies.AddRange( ClientTechnologyAnalyzer.AnalyzeJavascriptFiles( jsFiles ) );
                    results.Technologies.AddRange( ClientTechnologyAnalyzer.AnalyzeCssFiles( cssFiles ) );

                    results.Technologies.AddRange( ClientTechnologyAnalyzer.AnalyzeAppletFiles( javaFiles ) );
                    results.Technologies.AddRange( ClientTechnologyAnalyzer.AnalyzeFlashFiles( flashFiles ) );
                }
            }
            catch ( Exception ex )
            {
                // Whatever was gathered before the exception is kept and still goes through the
                // annotation and filtering below.
                Logging.LogError( "Unexpected error while analyzing web.config files of {0}.  Error: {1}", settings.PhysicalPath, ex );
            }

            // The app name must be set before duplicate detection, because the hash includes
            // ApplicationName.
            foreach ( var finding in results.Findings )
            {
                finding.ApplicationName = appName;
                finding.Tags = assessTags;
            }

            // Suppression runs before deduplication, so suppressed findings are never hashed or
            // checked against the cache. DisabledRules must be non-null whenever there are
            // findings.
            results.Findings = FindingSuppressed( settings.DisabledRules, results.Findings );
            results.Findings = ExcludeDuplicateFindings( results.Findings );

            return results;
        }

        /// <summary>
        /// Filters the list of findings to remove duplicates.
        /// If a duplicate is found, it is discarded.
        /// Caching must occur at FileAnalysis time to prevent duplicate findings being reported in short order because the cache is not updated until
        /// teamserver sends a feedback message; which it does not do until its batch processing period is over.
        /// </summary>
        /// <param name="findings">The file analysis findings</param>
        /// <returns>The unique findings</returns>
        private List<FindingDTM> ExcludeDuplicateFindings( List<FindingDTM> findings )
        {
            // An empty input is returned as the same list instance.
            if ( findings.Count == 0 )
            {
                return findings;
            }

            var distinctFindings = new List<FindingDTM>();

            foreach ( var finding in findings )
            {
                // A duplicate here means the hash is already in the cache. The check covers only
                // the cache, not earlier findings in this list.
                if ( this.duplicateDetector.DetermineIsDuplicateAndSetHash( finding ) )
                {
                    MetricsUtil.LogMetric( "TraceFate", "LocalCacheHit", finding.ApplicationName, "ruleId", finding.RuleId );
                    Logging.LogDebug(
                        () =>
                            $"Duplicate config-based vulnerability discarded. Rule:{finding.RuleId} App:{finding.ApplicationName} Hash:{finding.Hash}" );
                    continue;
                }

                distinctFindings.Add( finding );
            }

            return distinctFindings;
        }

        /// <summary>
        /// This returns a new list without the findings whose RuleId exactly matches an entry in
        /// ruleIds.
        /// </summary>
        private static List<FindingDTM> FindingSuppressed( List<string> ruleIds, List<FindingDTM> findings )
        {
            if ( findings.Count == 0 )
            {
                return findings;
            }

            var result = new List<FindingDTM>();

            foreach ( var finding in findings )
            {
                if ( ruleIds.Contains( finding.RuleId ) )
                {
                    continue;
                }
                result.Add( finding );
            }
            return result;
        }

        private void AnalyzeApplicationAspxFiles( FileAnalysisSettings settings,
            List<FileWrapper> aspxPages, List<FindingDTM> results )
        {
            // A single analyzer, and so one set of rule settings, is used for every page.
            var analyzer = new AspxAnalyzer( settings );
            foreach ( var aspxPage in aspxPages )
            {
                results.AddRange( analyzer.AnalyzeFile( aspxPage ) );
            }
        }

        /// <summary>
        /// Get all the relevant files for the root physical path of the applciation. This includes files in
        /// the root directory and the in-scope directories below it.
        /// </summary>
        /// <param name="rootApplicationPath">Root physical path of the application</param>
        /// <param name="applicationPaths">All potential web config paths within the scope of the application</param>
        private List<FileWrapper> GetAllFiles( string rootApplicationPath,
            List<string> applicationPaths, string filePattern )
        {
            // collect all files in the root application folder 
            var rootAppFiles = this.fileWrap.GetFiles( rootApplicationPath, filePattern,
                SearchOption.TopDirectoryOnly );

            // Each folder is read at the top level only, so a file appears once unless its folder
            // is listed twice. Every wrapper gets the root application path, not the path of its
            // own folder.
            var allFiles = new List<FileWrapper>();

            var isStandardFileWrap = this.fileWrap is FileWrap;

            foreach ( var file in rootAppFiles )
            {
                allFiles.Add( new FileWrapper( file, rootApplicationPath, isStandardFileWrap ) );
            }

            // do the same for all sub folders that fit within the app's scope of control
            foreach ( var path in applicationPaths )
            {
                var files = this.fileWrap.GetFiles( path, filePattern,
                    SearchOption.TopDirectoryOnly );

                foreach ( var file in files )
                {
                    allFiles.Add( new FileWrapper( file, rootApplicationPath, isStandardFileWrap ) );
                }
            }

            return allFiles;
        }

        /// <summary>
        /// Goes through all the physical paths to an applications source and separates out the
        /// sub applications found within
        /// </summary>
        /// <param name="rootApplicationPath">Root physcial path to a web application</param>
        /// <param name="allSubApplications">A list of all the application paths found in IIS</param>
        private List<string> GetAllPhysicalPaths( string rootApplicationPath, List<string> allSubApplications )
        {
            var allPhysicalPaths = new List<string>();

            // get all descendant directories of the application recursively
            var allDirectories = this.fileWrap.GetDirectories( rootApplicationPath,
                "*", SearchOption.AllDirectories );

            foreach ( var dirPath in allDirectories )
            {
                var dirPathWithTrailingSeperator = dirPath;
                // The trailing backslash lets "\bin\" and the StartsWith checks match whole folder
                // names. For example, "C:\site\bin" becomes "C:\site\bin\".
                if ( !dirPathWithTrailingSeperator.EndsWith( "\\" ) )
                {
                    dirPathWithTrailingSeperator = dirPathWithTrailingSeperator + "\\";
                }

                // this path is not part of a subApplication. This is in scope.
                if ( IsDirectoryInScopeForAnalysis( dirPathWithTrailingSeperator, rootApplicationPath, allSubApplications ) )
                {
                    allPhysicalPaths.Add( dirPathWithTrailingSeperator );
                }
            }
            return allPhysicalPaths;
        }

        private static bool IsDirectoryInScopeForAnalysis( string dirPath, string currentAppPath, List<string> allSubApplications )
        {
            // Ignore all obj and bin folders
            if ( dirPath.Contains( @"\obj\" ) || dirPath.Contains( @"\bin\" ) )
            {
                return false;
            }

            // The bin and obj test looks for the segment anywhere in the path, so all folders
            // beneath them are excluded too.
            return IsDirectoryNotPartOfASubApplication( dirPath, currentAppPath, allSubApplications );
        }

        /// <summary>
        /// A null or empty list puts every directory in scope. For example, when analyzing C:\site\
        /// with C:\site\api\ registered, C:\site\api\v1\ is out of scope, while an ancestor such as
        /// C:\ is ignored.
        /// </summary>
        public static bool IsDirectoryNotPartOfASubApplication( string dirPath, string appBeingAnalyzedPhysicalPath, List<string> allServerAppPaths )
        {
            if ( allServerAppPaths == null || allServerAppPaths.Count == 0 )
            {
                return true;
            }

            // check each path to see if they are actually a sub application. If another
            // physical path if found to start with the directory, stop it's not a part of
            // the passed in application
            foreach ( var subApp in allServerAppPaths )
            {
                // Make sure the app being compared to is not the same instance
                if ( appBeingAnalyzedPhysicalPath == subApp )
                {
                    continue;
                }

                // If the appBeingAnalyzed starts with the sub app path, bail. It it a sub of a sub... sub app
                if ( appBeingAnalyzedPhysicalPath.StartsWith( subApp ) )
                {
                    continue;
                }

                // Any other registered app whose path prefixes this directory claims it.
                if ( dirPath.StartsWith( subApp ) )
                {
                    return false;
                }
            }

            return true;
        }
    }
}
