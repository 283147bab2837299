/*
 * Builds names for log sources. GetLogName makes a file-safe name and tags it with the current
 * user, or else with part of the app domain name. GetAspNetName reduces an ASP.NET app domain name
 * to a readable base. Unexpected errors are sent to the event log through Logging.LogEvent, and a
 * name is still returned.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace DalteNo.Utilities
{
    public static class LoggingUtil
    {
        public static string GetLogName(string initialName)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            var name = initialName;
            foreach (var invalidChar in invalidChars)
            {
                if (name.Contains(invalidChar.ToString()))
                {
                    name = name.Replace(invalidChar, '_');
                }
            }


            try
            {
                // get the username (e.g. DOMAIN\myname) and convert it to get myname_<user>	
                var userName = Environment.UserName;
                if (!string.IsNullOrEmpty(userName))
                {
                    var lastDomain = userName.LastIndexOf("\\");
                    // A backslash at index 0 does not count, so that user name is appended whole.
                    if (lastDomain > 0)
                    {
                        var snipName = userName.Substring(lastDomain + 1);
                        return string.Format("{0}_{1}", name, snipName);
                    }
                    return string.Format("{0}_{1}", name, userName);
                }

                // if there is no user use this, it should be the app name (or part of it) + hashcode
                var appName = AppDomain.CurrentDomain.FriendlyName;
                if (!string.IsNullOrEmpty(appName))
                {
                    var lastSlash = appName.LastIndexOf("/");
                    if (lastSlash > 0)
                    {
                        var snipName = appName.Substring(lastSlash + 1);
                        var slash = snipName.IndexOf("-");
                        if (slash > 0)
                        {
                            snipName = snipName.Substring(0, slash);
                            return string.Format("{0}_{1}", name, snipName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.LogEvent(LoggingLevel.Error, ex.ToString());
            }

            return name;
        }

        /// <summary>
        /// Matches "-" plus 1 to 4 digits, "-", then exactly 18 digits.
        /// </summary>
        static Regex _aspnetRegex = new Regex("-[0-9]{1,4}-[0-9]{18}", RegexOptions.Compiled);

        // expects to be running in Asp.NET AppDomain
        public static string GetAspNetName()
        {
            var aspName = "";

            try
            {
                aspName = AppDomain.CurrentDomain.FriendlyName;
                if (aspName.Contains("/") && !aspName.EndsWith("/", StringComparison.Ordinal))
                {
                    aspName = aspName.Substring(aspName.LastIndexOf('/') + 1);
                }
                aspName = _aspnetRegex.Replace(aspName, string.Empty);
            }
            catch (ArgumentException ex)
            {
                Logging.LogEvent(LoggingLevel.Error, "Error getting Asp.NET Log Name - " + ex);
            }

            return aspName;
        }
    }
}
