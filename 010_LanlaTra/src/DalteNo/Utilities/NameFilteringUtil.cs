/*
 * Decides whether a name may be used for metrics by testing it against comma-separated wildcard
 * patterns read from two configuration entries. CheckName fetches the allow list and, only when it
 * is empty, the deny list, each through GetAndLogFilteringList, which parses a configured value
 * once per distinct string and caches it. IsMatch then tests each pattern as an anchored,
 * case-insensitive wildcard.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DalteNo.Configurations;
using DalteNo.Logs;
using NLog;

namespace DalteNo.Utilities
{
    /// <summary>
    /// Utility to filter names allowed for metrics
    /// </summary>
    public class NameFilteringUtil : INameFilteringUtil
    {
        private readonly IConfiguration _config;
        private readonly string _denylistConfigName;
        private readonly string _allowlistConfigName;
        /// <summary>
        /// Keyed by the raw configured string, not the config name, so a changed value is parsed
        /// afresh and two names holding the same value share one list.
        /// </summary>
        private readonly ConcurrentDictionary<string,List<string>> _parsedValuesCache = new ConcurrentDictionary<string, List<string>>();
        private static readonly ILogger Logger = NLogManager.CreateLogger("NameFilteringUtil");
        private static readonly List<string> EmptyList = new List<string>();

        /// <summary>
        /// Creates new filtering helper
        /// </summary>
        /// <param name="config">Configuration for filter lists</param>
        /// <param name="denylistConfigName">Configuration name for deny list</param>
        /// <param name="allowlistConfigName">Configuration name for allow list</param>
        public NameFilteringUtil(IConfiguration config, string denylistConfigName, string allowlistConfigName)
        {
            _config = config;
            _denylistConfigName = denylistConfigName;
            _allowlistConfigName = allowlistConfigName;
        }

        /// <summary>
        /// Check that name is allowed in each list
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public NameFilteringResult CheckName(string name)
        {
            var allowlist = GetAndLogFilteringList(this._allowlistConfigName);
            // A non-empty allow list takes precedence and the deny list is never consulted, so a
            // name matching both lists passes.
            if (allowlist.Count > 0)
            {
                if (!allowlist.Any(x => IsMatch(x, name)))
                {
                    return NameFilteringResult.NotInAllowlist;
                }

                return NameFilteringResult.Passed;
            }

            // Only pass name if it does not appear in the denylist.
            if (GetAndLogFilteringList(this._denylistConfigName).Any(x => IsMatch(x, name)))
            {
                return NameFilteringResult.Denylisted ;
            }

            return NameFilteringResult.Passed;
        }

        private List<string> GetAndLogFilteringList(string configName)
        {
            if (string.IsNullOrEmpty(configName))
            {
                // Null or empty config names and values all return the one shared empty list.
                return EmptyList;
            }
            var value = this._config.GetStringValue(configName);
            if (value == null || string.IsNullOrEmpty(value))
            {
                return EmptyList;
            }

            // The factory logs each entry from GetStringArrayValue, then splits on commas and
            // trims, so "Foo*, Bar" gives ["Foo*", "Bar"]; under concurrent first calls it may run
            // more than once.
            return _parsedValuesCache.GetOrAdd(value, (s) =>
            {
                foreach (var filter in (_config.GetStringArrayValue(configName)))
                {
                    Logger.Info($"Added [{filter}] from {configName}");
                }

                return value.Split(',').Select(x => x.Trim()).ToList();
            });
        }

        private static bool IsMatch(string nameRegex, string name)
        {
            try
            {
                // Only * acts as a wildcard; every other character is escaped and literal. For
                // "Foo*" this builds "^Foo.*$", which matches "foobar" but not "xfoo".
                var regexString = "^" + Regex.Escape(nameRegex).Replace(@"\*", ".*") + "$";
                var regex = new Regex(regexString, RegexOptions.IgnoreCase);
                return regex.Match(name).Success;
            }
            catch(Exception e)
            {
                // Any exception, such as one from a null name, is logged and counted as no match.
                Logger.Warn($"Could not check if {name} matched {nameRegex}.  Please check that the pattern is valid.  Error: {e}");
            }

            return false;
        }
    }
}
