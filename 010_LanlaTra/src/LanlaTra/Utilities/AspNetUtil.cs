namespace LanlaTra.Utilities
{
    /// <summary>
    /// A set of utility functions related to asp.net mvc.
    /// </summary>
    public class AspNetUtil
    {

        /// <summary>
        /// Returns true if the field name is an ASP.NET-supported field (ex: tokens and such).
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static bool IsAspNetFrameworkField(string fieldName)
        {
            // Matches the hidden form fields and the anti-forgery token that ASP.NET itself emits.
            // The comparison is exact and case-sensitive, so a differently cased name returns
            // false.
            if (fieldName == "__VIEWSTATE" ||
                fieldName == "__VIEWSTATEGENERATOR" ||
                fieldName == "__EVENTVALIDATION" ||
                fieldName == "__RequestVerificationToken")
            {
                return true;
            }
            return false;
        }
    }
}
