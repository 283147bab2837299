using System;
using System.Linq;
using System.Web;
using DalteNo.Logs;
using NLog;

namespace DalteNo.Utilities
{
	/// <summary>
	/// Note - code expects categories, subcategories, property names, and property 
	/// values to not break url query string query string / path rules at all and
	/// contain no URL Escapes or spaces of any kind, so don't change those.
	/// </summary>
	public static class MetricsUtil
	{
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

		/// <summary>
		/// The prefix added to every metrics log message. This prefix tells whatever logging framework 
		/// we are using and/or regex used by the dev ops team to easily separate metrics calls from all other loggng calls.
		/// </summary>
        const string prefix = "!LM!";

        /// <summary>
        /// The top level method for any custom metrics
        /// </summary>
        /// <param name="category">The category being measured</param>
        /// <param name="subCategory">The subcategory you would like to measure, ex:</param>
        /// <param name="appName">The name of the application in the context that the metrics call is being made</param>
        public static void LogMetric(string category, string subCategory, string appName)
        {
            // The message is handed over as a delegate instead of a built string, so the joining
            // and encoding run only when Logging.LogDebug invokes it.
            string MakeMetricsMessage() => constructMetricMessage(category, subCategory, appName);
	        Logging.LogDebug(MakeMetricsMessage);
        }

		private static string constructMetricMessage(string category, string subCategory, string appName)
		{
            // The format is prefix, then category, subcategory and app name joined by "|", e.g.
            // "!LM!TraceFate|NewFinding|App".
            return prefix + category + "|" + subCategory + "|" + appName;
        }

        /// <summary>
        /// The top level method for any custom metrics, with properties attached
        /// </summary>
        /// <param name="category">The category being measured</param>
        /// <param name="subCategory">The subcategory you would like to measure, ex:</param>
        /// <param name="appName">The name of the application in the context that the metrics call is being made</param>
        /// <param name="propertyName">The name of the property associated with the metric</param>
        /// <param name="propertyValue">The value of the property associated with the metric</param>
        public static void LogMetric(string category, string subCategory, string appName, string propertyName, string propertyValue)
        {
            // The message is built lazily here too, so the cost of UrlEncode is paid only when the
            // delegate is invoked.
            string MakeMetricsMessage() => constructMetricMessage(category, subCategory, appName, propertyName, propertyValue);
            Logging.LogDebug(MakeMetricsMessage);
        }

		private static string constructMetricMessage(string category, string subCategory, string appName, string propertyName, string propertyValue)
		{
            // Only the value is URL-encoded and the name is used as given, e.g. name k with value
            // "a b" gives "|k=a+b". A null value gives "k=".
            return prefix + category + "|" + subCategory + "|" + appName + "|" + propertyName + "=" + HttpUtility.UrlEncode(propertyValue);
        }

        /// <summary>
        /// The top level method for any custom metrics, with properties attached (2 props!)
        /// </summary>
        /// <param name="category">The category being measured</param>
        /// <param name="subCategory">The subcategory you would like to measure, ex:</param>
        /// <param name="appName">The name of the application in the context that the metrics call is being made</param>
        /// <param name="propertyName">The name of the property associated with the metric</param>
        /// <param name="propertyValue">The value of the property associated with the metric</param>
        public static void LogMetric(string category, string subCategory, string appName, string propertyName, string propertyValue, string propertyName2, string propertyValue2)
		{
            // Builds the message lazily, exactly like the other overloads.
            string MakeMetricsMessage() => constructMetricMessage(category, subCategory, appName, propertyName, propertyValue, propertyName2, propertyValue2);
            Logging.LogDebug(MakeMetricsMessage);
        }

		private static string constructMetricMessage(string category, string subCategory, string appName, string propertyName, string propertyValue, string propertyName2, string propertyValue2)
		{
            // The two pairs are joined with "&" like a query string. Values are encoded so that
            // "&" or "=" inside them cannot break the pairs.
            return prefix + category + "|" + subCategory + "|" + appName + "|" + propertyName + "=" + HttpUtility.UrlEncode(propertyValue) + "&" + propertyName2 + "=" + HttpUtility.UrlEncode(propertyValue2);
        }

        /// <summary>
        /// The top level method for any custom metrics, with properties attached
        /// </summary>
        /// <param name="category">The category being measured</param>
        /// <param name="subCategory">The subcategory you would like to measure, ex:</param>
        /// <param name="appName">The name of the application in the context that the metrics call is being made</param>
        /// <param name="properties">Dictionary of additional properties to log.</param>
        public static void LogMetric(string category, string subCategory, string appName, System.Collections.Generic.IDictionary<string, string> properties)
        {
            // Pairs come out in the dictionary's own enumeration order, and a null dictionary
            // throws only when the message is built.
            string MakeMetricsMessage() => constructMetricMessage(category, subCategory, appName, properties);
            Logging.LogDebug(MakeMetricsMessage);
        }

        private static string constructMetricMessage(string category, string subCategory, string appName, System.Collections.Generic.IDictionary<string, string> properties)
        {
            // An empty dictionary leaves the line ending with "|". Keys are written unencoded and
            // each value is URL-encoded, e.g. {a:"1 2"} gives "a=1+2".
            return prefix + category + "|" + subCategory + "|" + appName + "|" + String.Join("&", properties.Select(kvp => $"{kvp.Key}={HttpUtility.UrlEncode(kvp.Value)}").ToArray());
        }

    }
}
