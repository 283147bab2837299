/*
 * Builds names for log files from the process identity. GetLogName turns characters the platform
 * rejects in file names into underscores, then appends the user name without its domain or, when
 * that is empty, the last segment of the AppDomain friendly name cut at its first hyphen. Any
 * failure is logged, and the cleaned name is returned without a suffix. GetAspNetName returns the
 * last friendly-name segment with the numeric suffixes removed.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace DalteNo.Utilities
{
    public static class LoggingUtil
    {
        /// <summary>
        /// Matches a hyphen, 1 to 4 digits, a hyphen and exactly 18 digits, and is used to strip
        /// suffixes such as the one in the example below.
        /// </summary>
        static Regex rgx = new Regex(@"\-[0-9]{1,4}\-[0-9]{18}", RegexOptions.Compiled);

        public static string GetLogName(string initialName)
        {
            var retValue = initialName;
            char[] invalidChars = Path.GetInvalidFileNameChars();
            foreach (char c in invalidChars)
            {
                if (retValue.Contains(c.ToString()))
                {
                    retValue = retValue.Replace(c, '_');
                }
            }
            try
            {
                var envUserName = Environment.UserName;
                if(string.IsNullOrEmpty(envUserName) == false)
                {
                    var lastKeyIdx = envUserName.LastIndexOf(@"\");
                    if (lastKeyIdx > 0)
                    {
                        var userNoDomain = envUserName.Substring(lastKeyIdx + 1);
                        return string.Format("{0}_{1}", retValue, userNoDomain);
                    }
                    else
                    {
                        return string.Format("{0}_{1}", retValue, envUserName);
                    }
                }
                //IIS overrides Environment Username to just the AppPool Name
                //Try pulling the UserName portion from the AppDomain FriendlyName
                var friendlyName = AppDomain.CurrentDomain.FriendlyName;
                // Reached only when the user name is null or empty.
                if (string.IsNullOrEmpty(friendlyName) == false)
                {
                    var lastKeyIdx = friendlyName.LastIndexOf("/");
                    if (lastKeyIdx > 0)
                    {
                        //strip off /LM/W3SVC/1/Root/
                        var lmRoot = friendlyName.Substring(lastKeyIdx + 1);
                        //Strip off trailing "-0-130705238066197531"  
                        lastKeyIdx = lmRoot.IndexOf("-");
                        // Without a hyphen past index 0, no suffix is added. For example,
                        // "/LM/W3SVC/1/Root/MySite-0-130705238066197531" gives "MySite".
                        if (lastKeyIdx > 0)
                        {
                            lmRoot = lmRoot.Substring(0, lastKeyIdx);
                            return string.Format("{0}_{1}", retValue, lmRoot);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // After logging, control falls through and the sanitized name is returned without
                // a suffix.
                Logging.LogEvent(LoggingLevel.Error, e.ToString() );
            }
            return retValue;
        }

        public static string GetAspNetName()
        {
            // Only an ArgumentException is caught, and in that case an empty or partly built name
            // is returned. Other exceptions propagate.
            string appName = "";

            try
            {
                appName = AppDomain.CurrentDomain.FriendlyName;
                // A name ending in "/" is kept whole. Every regex match anywhere in the name is
                // then removed.
                if (appName.Contains("/") && !appName.EndsWith("/", StringComparison.Ordinal))
                    appName = appName.Substring(appName.LastIndexOf('/') + 1);

                // Remove clutter from the log names
                appName = rgx.Replace(appName, string.Empty);
            }
            catch(ArgumentException ex)
            {
                //catch any issue getting the app name, not sure if possible
                Logging.LogEvent(LoggingLevel.Error, "Error getting Asp.NET Log Name - " + ex.ToString() );
            }

            return appName;
        }
    }
}
