namespace GalveLor
{
    using System.Collections.Generic;
    using DalteNo.Logs;

    /// <summary>
    /// Looks at all files passed in from an assessed application and deciphers any client technologies it's using.
    /// Currently, the technologies being chased all depend on a single file in their entirety. If any of them user
    /// multiple files, this analyzer may need to be modified.
    /// </summary>
    public static class ClientTechnologyAnalyzer
    {
        /// <summary>
        /// These names are the values placed in the result lists, and one name is given per
        /// technology.
        /// </summary>
        public const string TECH_JQUERY = "jQuery";
        public const string TECH_BACKBONE = "Backbone";
        public const string TECH_YUI = "YUI";
        public const string TECH_DOJO = "Dojo";
        public const string TECH_SILVERLIGHT = "Silverlight";
        public const string TECH_FLASH = "Flash";
        public const string TECH_APPLET = "Applet";
        public const string TECH_BOOTSTRAP = "Bootstrap";

        /// <summary>
        /// File names are lowercased before the StartsWith test. The dots in "silverlight." and
        /// "bootstrap." mean "bootstrap.min.css" matches but "bootstrap-theme.css" does not.
        /// </summary>
        private const string xJQUERY = "jquery";
        private const string xBACKBONE = "backbone";
        private const string xDOJO = "dojo";
        private const string xyui = "yui";
        private const string xSILVERLIGHT = "silverlight.";

        private const string xBOOTSTRAP = "bootstrap.";

        /// <summary>
        /// Searches for client technologies in a list of javascript files. Currently, the technologies being chased all depend on a single file
        /// in their entirety. If any of them user multiple files, this analyzer may need to be modified.
        /// </summary>
        /// <param name="jsFiles">The list of files to search</param>
        /// <returns>The client technology names discovered</returns>
        public static List<string> AnalyzeJavascriptFiles(List<FileWrapper> jsFiles)
        {
            // Each flag ensures its technology is reported at most once, however many files match.
            var jqueryFound = false;
            var backboneFound = false;
            var dojoFound = false;
            var yuiFound = false;
            var slFound = false;

            var result = new List<string>();

            foreach (var file in jsFiles)
            {
                var lowerCaseFileName = file.GetFileName().ToLower();

                // The continue means a file counts only toward the first prefix it matches, in the
                // order jQuery, Backbone, Dojo, YUI, Silverlight.
                if (!jqueryFound && lowerCaseFileName.StartsWith(xJQUERY))
                {
                    Logging.LogDebug(() => "Technology discovered [jQuery]");
                    result.Add(TECH_JQUERY);
                    jqueryFound = true;
                    continue;
                }

                if (!backboneFound && lowerCaseFileName.StartsWith(xBACKBONE))
                {
                    Logging.LogDebug(() => "Technology discovered [Backbone]");
                    result.Add(TECH_BACKBONE);
                    backboneFound = true;
                    continue;
                }

                if (!dojoFound && lowerCaseFileName.StartsWith(xDOJO))
                {
                    Logging.LogDebug(() => "Technology discovered [Dojo]");
                    result.Add(TECH_DOJO);
                    dojoFound = true;
                    continue;
                }

                if (!yuiFound && lowerCaseFileName.StartsWith(xyui))
                {
                    Logging.LogDebug(() => "Technology discovered [YUI]");
                    result.Add(TECH_YUI);
                    yuiFound = true;
                    continue;
                }

                if (!slFound && lowerCaseFileName.StartsWith(xSILVERLIGHT))
                {
                    Logging.LogDebug(() => "Technology discovered [Silverlight]");
                    result.Add(TECH_SILVERLIGHT);
                    slFound = true;
                    continue;
                }

                // Only files that matched no prefix reach this check. The loop may therefore run
                // one file past the point where all five are found.
                if (jqueryFound && backboneFound && dojoFound && yuiFound && slFound)
                {
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Searches for client technologies in a list of CSS files. Currently, the technologies being chased all depend on a single file
        /// in their entirety. If any of them user multiple files, this analyzer may need to be modified.
        /// </summary>
        /// <param name="cssFiles">The list of files to search</param>
        /// <returns>The client technology names discovered</returns>
        public static List<string> AnalyzeCssFiles(List<FileWrapper> cssFiles)
        {
            var result = new List<string>();

            foreach (var file in cssFiles)
            {
                var lowerCaseFileName = file.GetFileName().ToLower();
                // The first match ends the loop, so the result holds at most one Bootstrap entry.
                if (lowerCaseFileName.StartsWith(xBOOTSTRAP))
                {
                    Logging.LogDebug(() => "Technology discovered [Bootstrap]");
                    result.Add(TECH_BOOTSTRAP);
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns a names for an Applet if there are any java class files on the app.
        /// </summary>
        public static List<string> AnalyzeAppletFiles(List<FileWrapper> appletFiles)
        {
            var result = new List<string>();
            int count = appletFiles.Count;

            // This loop body runs at most once. A non-empty list gives a single Applet entry, and
            // an empty list gives an empty result.
            for (int i = 0; i < count; ++i)
            {
                Logging.LogDebug(() => "Technology discovered [Applet]");
                result.Add(TECH_APPLET);
                break;
            }

            return result;
        }

        /// <summary>
        /// Returns a names for Flash if there are any flash files on the app.
        /// </summary>
        public static List<string> AnalyzeFlashFiles(List<FileWrapper> flashFiles)
        {
            var result = new List<string>();
            int count = flashFiles.Count;

            // This loop body runs at most once. A non-empty list gives a single Flash entry, and
            // an empty list gives an empty result.
            for (int i = 0; i < count; ++i)
            {
                Logging.LogDebug(() => "Technology discovered [Flash]");
                result.Add(TECH_FLASH);
                break;
            }

            return result;
        }
    }
}
