/*
 * Formats metric records as single debug log lines of the form !LM!category|subCategory|appName,
 * optionally followed by |name=value pairs joined by &. Each public LogMetric overload hands
 * Logging.LogDebug a delegate. The matching private GetLogMessage overload builds the string only
 * when that delegate is invoked. The public constants are category and subcategory names that
 * callers pass in.
 */
using DalteNo.Logs;
using NLog;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace DalteNo.Utilities
{
    public static class MetricsUtil
    {
        /// <summary>
        /// Category and subcategory names are written into the message unencoded, so one containing
        /// | would make the fields ambiguous.
        /// </summary>
        public const string RequestAnalysisCategory = "RequestAnalysis";
        public const string RequestAnalysis_AnalysisOff = "AnalysisOff";
        public const string RequestAnalysis_FrameworkPath = "FrameworkPath";
        public const string RequestAnalysis_StaticFile = "StaticFile";
        public const string RequestAnalysis_SafeAcceptHeader = "SafeAcceptHeader";
        public const string RequestAnalysis_NotSampled = "NotSampled";
        public const string RequestAnalysis_PathExcluded = "PathExcluded";
        public const string RequestAnalysis_Analyzed = "Analyzed";

        public const string TraceFateCategory = "TraceFate";
        public const string TraceFate_LocalCacheHit = "LocalCacheHit";
        public const string TraceFate_LateStageSuppress = "LateStageSuppress";
        public const string TraceFate_Preflighted = "Preflighted";
        public const string TraceFate_NewFinding = "NewFinding";

        public const string TeamServerMessageCategory = "TeamServerMessage";
        public const string SensorMessagePipeCategory = "SensorMsgPipe";

        public const string ResponseAnalysisCategory = "ResponseAnalysis";

        private static string GetLogMessage(string category, string subCat, string appName)
        {
            return string.Format("!LM!{0}|{1}|{2}", category, subCat, appName);
        }

        private static string GetLogMessage(string category, string subCat, string appName, string propertyName, string propertyValue)
        {
            // Only the value is URL-encoded and the name is written as is. For example, name rule
            // and value a&b give rule=a%26b, so an & or = inside a value can't be read as a
            // separator.
            return string.Format("!LM!{0}|{1}|{2}|{3}={4}", category, subCat, appName, propertyName, HttpUtility.UrlEncode(propertyValue));
        }

        private static string GetLogMessage(string category, string subCat, string appName, string propertyName, string propertyValue, string propertyName2, string propertyValue2)
        {
            return string.Format("!LM!{0}|{1}|{2}|{3}={4}&{5}={6}", category, subCat, appName, propertyName, HttpUtility.UrlEncode(propertyValue), propertyName2, HttpUtility.UrlEncode(propertyValue2));
        }

        private static string GetLogMessage(string category, string subCat, string appName, IDictionary<string,string> properties)
        {
            // Pairs appear in the dictionary's enumeration order. An empty dictionary leaves a
            // trailing | with nothing after it, for example !LM!TraceFate|NewFinding|MyApp|.
            return string.Format("!LM!{0}|{1}|{2}|{3}", category, subCat, appName, string.Join("&", properties.Select(kvp => $"{kvp.Key}={HttpUtility.UrlEncode(kvp.Value)}").ToArray()));
        }

        public static void LogMetric(string category, string subCategory, string appName)
        {
            // The arguments are captured in the lambda, so the formatting and URL-encoding cost is
            // paid only if LogDebug runs the delegate.
            Logging.LogDebug(() =>
            {
                return GetLogMessage(category, subCategory, appName);
            });
        }

        public static void LogMetric(string category, string subCategory, string appName, string propertyName, string propertyValue)
        {
            Logging.LogDebug(() =>
            {
                return GetLogMessage(category, subCategory, appName, propertyName, propertyValue);
            });
        }

        public static void LogMetric(string category, string subCategory, string appName,
                                     string propertyName, string propertyValue, string propertyName2, string propertyValue2)
        {
            Logging.LogDebug(() =>
            {
                return GetLogMessage(category, subCategory, appName, propertyName, propertyValue,propertyName2, propertyValue2);
            });
        }

        public static void LogMetric(string category, string subCategory, string appName, IDictionary<string,string> properties)
        {
            // The properties dictionary is enumerated inside the delegate, not at this call.
            Logging.LogDebug(() =>
            {
                return GetLogMessage(category, subCategory, appName, properties);
            });
        }
    }

}
