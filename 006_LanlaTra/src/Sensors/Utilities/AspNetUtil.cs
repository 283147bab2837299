/*
 * Recognizes four exact, case-sensitive field names; a null name returns false rather than
 * throwing.
 */
namespace LanlaTra.Sensors.Utilities
{
	public class AspNetUtil
	{
		public static bool IsAspNetFrameworkField(string fieldName)
		{
			if (fieldName != null && (fieldName == "__VIEWSTATE" || fieldName == "__VIEWSTATEGENERATOR" || fieldName == "__EVENTVALIDATION" || fieldName == "__RequestVerificationToken"))
			{
				return true;
			}
			return false;
		}
	}
}
