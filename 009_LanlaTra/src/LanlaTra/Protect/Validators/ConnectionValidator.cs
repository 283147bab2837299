namespace LanlaTra.Protect.Validators
{
    public class ConnectionValidator : HeaderValidator
    {
        public override bool IsSafe(string value)
        {
            return IsValidConnectionChars(value);
        }

        /// <summary>
        /// https://www.w3.org/Protocols/rfc2616/rfc2616-sec14.html#sec14.10
        /// Pretty sure connectionVals will always be just one of two values:
        /// “close” or “Keep-Alive”
        /// Regardless, we're just going to make sure there's no weird
        /// characters like semicolons or anything in the header.
        /// </summary>
        /// <param name="connectionVals"></param>
        /// <returns></returns>
        private static bool IsValidConnectionChars(string connectionVals)
        {
            // Allows only ASCII letters, digits and '-'; a comma-separated list such as
            // "keep-alive, Upgrade" fails because of the comma and space.
            for (var idx = 0; idx < connectionVals.Length; idx++)
            {
                var c = connectionVals[idx];
                if (!IsASCIILetter(c) && !IsASCIINumber(c) && c != '-')
                {
                    return false;
                }
            }

            return true;
        }
    }
}
