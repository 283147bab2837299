/*
 * Accepts a Content-Length value only when every character is an ASCII digit 0-9.
 */
namespace LanlaTra.Protect.Validators
{
    public class ContentLengthValidator : HeaderValidator
    {
        public override bool IsSafe(string value)
        {
            return IsValidContenLength(value);
        }

        /// <summary>
        /// https://www.w3.org/Protocols/rfc2616/rfc2616-sec14.html#sec14.13
        /// Just basic digit check.
        /// </summary>
        /// <param name="contentLength"></param>
        /// <returns></returns>
        private static bool IsValidContenLength(string contentLength)
        {
            // An empty string passes because the loop never runs. No length limit applies, so
            // "007" and a twenty-digit number both pass.
            for (var idx = 0; idx < contentLength.Length; idx++)
            {
                if (!IsASCIINumber(contentLength[idx]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
