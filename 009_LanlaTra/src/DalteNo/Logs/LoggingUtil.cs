using System;
using System.IO;
using System.Text.RegularExpressions;

namespace DalteNo.Logs {
    /// <summary>
    /// Helper class for logging
    /// </summary>
    public class LoggingUtil : ILoggingUtil {

        /// <summary>
        /// Generate the log file name using the initial name passed to it
        /// </summary>
        /// <param name="initialName">The initial name of the file</param>
        /// <returns>A new string that can be used for the log file name</returns>
        public static string GetLogName(string initialName) {
            // Every character Path.GetInvalidFileNameChars lists becomes an underscore, so "a:b"
            // becomes "a_b" and the result can be used as a file name.
            string updated = initialName;
            foreach(char invalid in Path.GetInvalidFileNameChars()) {
                if(updated.Contains(invalid.ToString())) {
                    updated = updated.Replace(invalid, '_');
                }
            }
            // The suffix is the user name, or if there is none, the process name from the
            // AppDomain; only the first one found is used.
            try {
                string user = Environment.UserName;
                if(!string.IsNullOrEmpty(user)) {
                    int pos = user.LastIndexOf("\\");
                    if(pos > 0) {
                        var userName = user.Substring(pos + 1);
                        return string.Format("{0}_{1}", updated, userName);
                    }
                    else {
                        return string.Format("{0}_{1}", updated, user);
                    }
                }

                // Only a friendly name with a '/' after its first character and a '-' after the
                // start of the last segment gives a suffix. For "x/site-1-2" the suffix is "site".
                string domainName = AppDomain.CurrentDomain.FriendlyName;
                if(!string.IsNullOrEmpty(domainName)) {
                    int pos = domainName.LastIndexOf("/");
                    if(pos > 0) {
                        var processName = domainName.Substring(pos + 1);
                        pos = processName.IndexOf("-");
                        if(pos > 0) {
                            processName = processName.Substring(0, pos);
                            return string.Format("{0}_{1}", updated, processName);
                        }
                    }
                }
            }
            catch(Exception e) {
                // Any failure while reading the user or domain name is logged, and the sanitized
                // name is returned without a suffix.
                Logging.LogEvent(LoggingLevel.Error, e.ToString());
            }

            return updated;
        }

        #region Asp.NET Specific
        /// <summary>
        /// Returns the AppDomain friendly name after its last '/' (unless it ends with '/'), with
        /// any "-digits-18digits" suffix removed. If the replace fails, the name as it stood before
        /// the replace is returned.
        /// </summary>
        public static string GetAspNetName() {
            string retValue = "";
            try {
                retValue = AppDomain.CurrentDomain.FriendlyName;
                if(retValue.Contains("/")) {
                    if(!retValue.EndsWith("/", StringComparison.Ordinal)) {
                        // keep only the part after the last slash
                        retValue = retValue.Substring(retValue.LastIndexOf('/') + 1);
                    }
                }
                // Remove the suffix added in .NET 4.0 onwards
                retValue = CompiledMatchPattern.Replace(retValue, string.Empty);
            }
            catch(ArgumentException e) {
                // RegEx.Replace can throw this - shouldn't happen as the string is a constant
                Logging.LogEvent(LoggingLevel.Error, "Error getting Asp.NET Log Name - " + e.ToString());
            }
            return retValue;
        }

        string ILoggingUtil.GetAspNetName() {
            return GetAspNetName();
        }

        /// <summary>
        /// Matches a dash, 1 to 4 digits, a dash, then exactly 18 digits, e.g.
        /// "-1-123456789012345678". It is not anchored, so a match anywhere in the name is removed.
        /// </summary>
        private static Regex CompiledMatchPattern = new Regex(@"-[0-9]{1,4}-[0-9]{18}", RegexOptions.Compiled);
        #endregion Asp.NET Specific
    }
}
