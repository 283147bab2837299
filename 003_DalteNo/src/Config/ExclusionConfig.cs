/*
 * Reads the process whitelist and blacklist app settings from a config source and splits each
 * comma-separated value into a string array. Neither property caches anything: each looks the
 * setting up again on every access.
 */
using DalteNo.Utilities;
using System;

namespace DalteNo.Config
{
    public class ExclusionConfig
    {
        private IConfigSource _source;

        public ExclusionConfig(IConfigSource configSource)
        {
            _source = configSource;
        }

        public string[] AppPoolWhitelistArray
        {
            get
            {
                string appPoolWhiteList = _source.Values.GetAppSetting("ProcessWhitelist");

                // A null, empty or all-whitespace setting, such as "  ", skips splitting and
                // returns an empty array instead of null.
                if (!String.IsNullOrWhiteSpace(appPoolWhiteList))
                {
                    return StringSplitUtil.Split(appPoolWhiteList, StringSplitUtil.CommaSeparator);
                }

                return StringUtility.GetEmptyStringArray();
            }
        }

        public string[] AppPoolBlacklistArray
        {
            get
            {

                string appPoolBlacklist = _source.Values.GetAppSetting("ProcessBlacklist");

                // Blank settings give an empty array here too.
                if (!String.IsNullOrWhiteSpace(appPoolBlacklist))
                {
                    return StringSplitUtil.Split(appPoolBlacklist, StringSplitUtil.CommaSeparator);
                }

                return StringUtility.GetEmptyStringArray();
            }
        }
    }
}
