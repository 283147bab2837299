/*
 * Recognizes, by exact case-sensitive match, the four hidden form fields that ASP.NET emits for
 * view state, event validation and anti-forgery tokens.
 */
namespace LanlaTra.Sensors.Utilities
{
    public class AspNetUtil
    {
        public static bool IsAspNetFrameworkField(string fieldName)
        {
            return fieldName == "__VIEWSTATE"
                || fieldName == "__VIEWSTATEGENERATOR"
                || fieldName == "__EVENTVALIDATION"
                || fieldName == "__RequestVerificationToken";
        }
    }
}
