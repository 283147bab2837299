using System.Security.Cryptography;
using System.Web;
using System.Xml.Serialization;

namespace LanlaTra.Sensors.Utilities
{
    /// <summary>
    /// Holds static helpers for recognising the web framework's own fields.
    /// </summary>
    public class AspNetUtil
    { 
        /// <summary>
        /// Given a field name, determines if it's an ASP.Net framework field.
        /// See MSDN page "ASP.NET Web Site View State and Event Validation" at
        /// https://msdn.microsoft.com/en-us/library/ee690415(v=cs.20).aspx
        /// for more information on how ASP.Net uses these fields.
        /// </summary>
        /// <param name="fieldName">the name of a field</param>
        public static bool IsAspNetFrameworkField(string fieldName)
        {
            // Matching is exact and case-sensitive, so differently cased names are not treated as
            // framework fields; a null name returns false without throwing.
            return fieldName == "__VIEWSTATE" ||
                   fieldName == "__VIEWSTATEGENERATOR" ||
                   fieldName == "__EVENTVALIDATION" ||
                   fieldName == "__RequestVerificationToken";
        }
    }
}
