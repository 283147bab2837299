/*
 * Emits counters as Debug log lines that start with "!LM!", so they can be picked out of the
 * ordinary log. The constants name the categories and subcategories that callers pass. Each public
 * LogMetric overload checks the level first, then builds a pipe-delimited string with one of the
 * private Message overloads and hands it to Logging.LogDebug, which also requires Logging to be
 * initialized.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace DalteNo.Utilities
{
    public static class MetricsUtil
    {
        // Request Analysis Metrics
        // !LM!|tag_name|ref1|ref2|

        public const string RequestAnalysisCategory = "RequestAnalysis";
        /// <summary>
        /// Subcategory names for RequestAnalysisCategory; the comment lines above show the intended
        /// field layout.
        /// </summary>
        public const string RequestAnalysis_AnalysisOff = "AnalysisOff";
        public const string RequestAnalysis_FrameworkPath = "FrameworkPath";
        public const string RequestAnalysis_StaticFile = "StaticFile";
        public const string RequestAnalysis_SafeAcceptHeader = "SafeAcceptHeader";
        public const string RequestAnalysis_NotSampled = "NotSampled";
        public const string RequestAnalysis_PathExcluded = "PathExcluded";
        public const string RequestAnalysis_Analyzed = "Analyzed";

        // Trace Fate Metrics
        // !LM!|cat|name|report|tag|

        public const string TraceFateCategory = "TraceFate";
        /// <summary>
        /// Subcategory names for TraceFateCategory.
        /// </summary>
        public const string TraceFate_LocalCacheHit = "LocalCacheHit";
        public const string TraceFate_LateStageSuppress = "LateStageSuppress";
        public const string TraceFate_Preflighted = "Preflighted";
        public const string TraceFate_NewFinding = "NewFinding";

        // TeamServer Message Metrics
        // !LM!|cat|name

        public const string TeamServerMessageCategory = "TeamServerMessage";

        // Sensor Message Pipe
        public const string SensorMessagePipeCategory = "SensorMsgPipe";

        // Response analysis metrics
        // !LM!|cat|name

        public const string ResponseAnalysisCategory = "ResponseAnalysis";

        /// <summary>
        /// Joins "!LM!" + category + "|" + subCategory + "|" + appName, with no separator right
        /// after the marker.
        /// </summary>
        private static string Message(string category, string subCategory, string appName)
        {
            return "!LM!" + category + "|" + subCategory + "|" + appName;
        }

        private static string Message(string category, string subCategory, string appName, string propertyName, string propertyValue)
        {
            // Only the value is URL-encoded, the name is not:
            // ("TraceFate","NewFinding","app","k","a b") gives
            // "!LM!TraceFate|NewFinding|app|k=a+b".
            return "!LM!" + category + "|" + subCategory + "|" + appName + "|" + propertyName + "=" + HttpUtility.UrlEncode(propertyValue);
        }

        private static string Message(string category, string subCategory, string appName, string propertyName, string propertyValue, string propertyName2, string propertyValue2)
        {
            return "!LM!" + category + "|" + subCategory + "|" + appName + "|" + propertyName + "=" + HttpUtility.UrlEncode(propertyValue) + "&" + propertyName2 + "=" + HttpUtility.UrlEncode(propertyValue2);
        }

        private static string Message(string category, string subCategory, string appName, IDictionary<string, string> properties)
        {
            // Pairs are joined with '&' in the dictionary's enumeration order; an empty dictionary
            // leaves a trailing "|".
            return "!LM!" + category + "|" + subCategory + "|" + appName + "|" + string.Join("&", properties.Select(kv => kv.Key + "=" + HttpUtility.UrlEncode(kv.Value)).ToArray());
        }

        public static void LogMetric(string category, string subCategory, string appName)
        {
            // Checked here so the string concatenation and encoding are skipped when Debug is off.
            if (Logging.LogLevel >= LoggingLevel.Debug)
            {
                // LogDebug gets the text with no arguments, so braces in names or values are
                // written literally.
                Logging.LogDebug(Message(category, subCategory, appName));
            }
        }

        public static void LogMetric(string category, string subCategory, string appName, string propertyName, string propertyValue)
        {
            if (Logging.LogLevel >= LoggingLevel.Debug)
            {
                Logging.LogDebug(Message(category, subCategory, appName, propertyName, propertyValue));
            }
        }

        public static void LogMetric(string category, string subCategory, string appName, string propertyName, string propertyValue, string propertyName2, string propertyValue2)
        {
            if (Logging.LogLevel >= LoggingLevel.Debug)
            {
                Logging.LogDebug(Message(category, subCategory, appName, propertyName, propertyValue, propertyName2, propertyValue2));
            }
        }

        public static void LogMetric(string category, string subCategory, string appName, IDictionary<string, string> properties)
        {
            if (Logging.LogLevel >= LoggingLevel.Debug)
            {
                Logging.LogDebug(Message(category, subCategory, appName, properties));
            }
        }
    }
}
