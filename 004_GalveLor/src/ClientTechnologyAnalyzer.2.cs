using DalteNo.Logs;
using DalteNo.Utilities;
using System.Collections.Generic;

namespace GalveLor
{
    /// <summary>
    /// Detects client-side libraries from file names only; file contents are never read.
    /// </summary>
    public static class ClientTechnologyAnalyzer
    {
        private const string JS_FILENAME_JQUERY = "jquery";
        private const string JS_FILENAME_BACKBONE = "backbone";
        private const string JS_FILENAME_DOJO = "dojo";
        private const string JS_FILENAME_YUI = "yui";
        /// <summary>
        /// The trailing dot keeps names like "silverlightx.js" from matching.
        /// </summary>
        private const string JS_FILENAME_SILVERLIGHT = "silverlight.";

        private const string CSS_FILENAME_BOOSTRAP = "bootstrap.";

        public const string TECH_JQUERY = "jQuery";
        public const string TECH_BACKBONE = "Backbone";
        public const string TECH_YUI = "YUI";
        public const string TECH_DOJO = "Dojo";
        public const string TECH_SILVERLIGHT = "Silverlight";
        public const string TECH_FLASH = "Flash";
        public const string TECH_APPLET = "Applet";
        public const string TECH_BOOTSTRAP = "Bootstrap";

        public static List<string> AnalyzeJavascriptFiles(List<FileWrapper> jsFiles)
        {
            var analysisResults = new List<string>();

            var jQueryFound = false;
            var backboneFound = false;
            var dojoFound = false;
            var yuiFound = false;
            var silverlightFound = false;

            foreach (var javascriptFile in jsFiles)
            {
                // Names are lower-cased so prefixes match in any case, e.g. "JQuery-3.js" counts
                // as jQuery.
                var fileName = javascriptFile.GetFileName().ToLower();

                // The checks form an else-if chain, so one file can report at most one technology;
                // each technology is added at most once.
                if (!jQueryFound && fileName.StartsWith(JS_FILENAME_JQUERY))
                {
                    Logging.LogDebug("Technology discovered [jQuery]");
                    analysisResults.Add(TECH_JQUERY);
                    jQueryFound = true;
                }
                else if (!backboneFound && fileName.StartsWith(JS_FILENAME_BACKBONE))
                {
                    Logging.LogDebug("Technology discovered [Backbone]");
                    analysisResults.Add(TECH_BACKBONE);
                    backboneFound = true;
                }
                else if (!dojoFound && fileName.StartsWith(JS_FILENAME_DOJO))
                {
                    Logging.LogDebug("Technology discovered [Dojo]");
                    analysisResults.Add(TECH_DOJO);
                    dojoFound = true;
                }
                else if (!yuiFound && fileName.StartsWith(JS_FILENAME_YUI))
                {
                    Logging.LogDebug("Technology discovered [YUI]");
                    analysisResults.Add(TECH_YUI);
                    yuiFound = true;
                }
                else if (!silverlightFound && fileName.StartsWith(JS_FILENAME_SILVERLIGHT))
                {
                    Logging.LogDebug("Technology discovered [Silverlight]");
                    analysisResults.Add(TECH_SILVERLIGHT);
                    silverlightFound = true;
                }

                // Stops scanning once all five have been seen, since nothing more can be added.
                if (jQueryFound && backboneFound && dojoFound && yuiFound && silverlightFound)
                {
                    break;
                }
            }
            return analysisResults;
        }

        /// <summary>
        /// Bootstrap is the only CSS technology, so the first match ends the scan.
        /// </summary>
        public static List<string> AnalyzeCssFiles(List<FileWrapper> cssFiles)
        {
            var analysisResults = new List<string>();
            foreach (var cssFile in cssFiles)
            {
                var fileName = cssFile.GetFileName().ToLower();
                if (fileName.StartsWith(CSS_FILENAME_BOOSTRAP))
                {
                    Logging.LogDebug("Technology discovered [Bootstrap]");
                    analysisResults.Add(TECH_BOOTSTRAP);
                    break;
                }
            }
            return analysisResults;
        }

        /// <summary>
        /// Any .jar or .class file counts as an applet; the list is never inspected further.
        /// </summary>
        public static List<string> AnalyzeAppletFiles(List<FileWrapper> appletFiles)
        {
            var analysisResults = new List<string>();
            if (appletFiles.Count > 0)
            {
                Logging.LogDebug("Technology discovered [Applet]");
                analysisResults.Add(TECH_APPLET);
            }
            return analysisResults;
        }

        public static List<string> AnalyzeFlashFiles(List<FileWrapper> flashFiles)
        {
            var analysisResults = new List<string>();
            if (flashFiles.Count > 0)
            {
                Logging.LogDebug("Technology discovered [Flash]");
                analysisResults.Add(TECH_FLASH);
            }
            return analysisResults;
        }
    }
}
