/*
 * Builds log names from the process context. GetLogName makes the given name safe for file names
 * and adds either the current account name or a segment of the AppDomain friendly name.
 * GetAspNetName cuts the friendly name down to its last path segment and strips numeric instance
 * tags from it.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;


namespace DalteNo.Logs
{
    /// <summary>
    /// Utility methods for logging
    /// </summary>
    public static class LoggingUtil
    {
        /// <summary>
        /// Matches a hyphen, one to four digits, a hyphen and exactly eighteen digits; Replace
        /// removes every such run anywhere in the name.
        /// </summary>
        private static Regex _aspnetRegex = new Regex(@"-[0-9]{1,4}-[0-9]{18}", RegexOptions.Compiled);


        /// <summary>
        /// Provides the basic logging name, based on the current UI process username.
        /// </summary>
        public static string GetLogName(string initialName)
        {
            var safeName = initialName;

            // Each character that is invalid in a file name becomes '_', so the result can be used
            // in a file name.
            foreach (var invalidChar in Path.GetInvalidFileNameChars())
            {
                if (safeName.Contains(invalidChar.ToString()))
                {
                    safeName = safeName.Replace(invalidChar, '_');
                }
            }

            try
            {
                var userName = Environment.UserName;

                // get the userName; just the account name, not the domain prefix.
                if (!string.IsNullOrEmpty(userName))
                {
                    // For user name "CORP\svc" and initialName "Agent" the result is "Agent_svc";
                    // a name with no backslash, or with one only at index 0, is appended whole.
                    var ix = userName.LastIndexOf(@"\");
                    if (ix > 0)
                    {
                        var accountName = userName.Substring(ix + 1);
                        return $"{safeName}_{accountName}";
                    }
                    else
                    {
                        return $"{safeName}_{userName}";
                    }
                }

                // Reached only when the user name is empty: with friendly name "x/y/app-1-2" the
                // result is "Agent_app", but a name with no '/' or no following '-' past index 0
                // falls through.
                var friendlyName = AppDomain.CurrentDomain.FriendlyName;


                if (!string.IsNullOrEmpty(friendlyName))
                {
                    var ix = friendlyName.LastIndexOf("/");
                    if (ix > 0)
                    {
                        var pipeName = friendlyName.Substring(ix + 1);
                        ix = pipeName.IndexOf("-");
                        if (ix > 0)
                        {
                            pipeName = pipeName.Substring(0, ix);
                            return $"{safeName}_{pipeName}";
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Logging initialization error: " + e);
            }

            // Also returned after an exception in the lookup above, which is written to standard
            // error.
            return safeName;
        }

        /// <summary>
        /// Provides a Asp.NET Log Name
        /// </summary>
        public static string GetAspNetName()
        {
            var aspName = "";
            try
            {
                aspName = AppDomain.CurrentDomain.FriendlyName;
                // A trailing '/' would leave nothing after the last slash, so such names skip the
                // trim; "site/app-1-123456789012345678" becomes "app-1-123456789012345678" here
                // and "app" after the regex replace.
                if (aspName.Contains("/") && !aspName.EndsWith("/", StringComparison.Ordinal))
                {
                    aspName = aspName.Substring(aspName.LastIndexOf('/') + 1);
                }
                aspName = _aspnetRegex.Replace(aspName, string.Empty);
            }
            catch (ArgumentException e)
            {
                // Only ArgumentException is caught; the value aspName holds at that point is
                // returned.
                Console.Error.WriteLine("Error getting Asp.NET Log Name - " + e.ToString());
            }

            return aspName;
        }
    }
}
