namespace LanlaTra.Protect.Validators
{
    /// <summary>
    /// Validates the Origin Header against HTTP spec
    /// "scheme" "://" "host" [":" "port"], please see https://mimesniff.spec.whatwg.org/#origin-header-byte-serialization for
    /// more information
    /// </summary>
    public class OriginValidator : HeaderValidator
    {
        /// <summary>
        /// Validates the Origin Header:
        ///      A) "http://" "host" [":" "port"]
        ///      B) "https://" "host" [":" "port"]
        ///      <p>
        ///      Per RFC guidance ('host' is illegal if it is in an IPv6 notation without brackets)
        ///      <p>
        ///      "IPvFuture" is disallowed
        ///      <p>
        ///      By explicit guidance, the user info ("user@host:port") form should not be accepted per modern browsers
        /// </summary>
        /// <param name="value">the value of the origin header</param>
        /// <returns>true if the origin header is safe, else false </returns>
        public override bool IsSafe(string value)
        {
            if (value.StartsWith("http://") == true)
            {
                return ValidateSpecific(value.Substring(7));
            }
            else if (value.StartsWith("https://") == true) // with slash added (//)
            {
                return ValidateSpecific(value.Substring(8));
            }

            return false;
        }

        /// <summary>
        /// validates "Host:Port"
        /// </summary>
        /// <param name="iterator">string iterator</param>
        /// <returns>true is it parses as such, else false</returns>
        private static bool ValidateSpecific(string iterator)
        {
            // for every char in value
            for (var i = 0; i < iterator.Length; i++)
            {
                var c = iterator[i];
                if (!IsASCIILetter(c) &&
                   (!IsASCIINumber(c) && c != '.' && c != ':') && c != '-')
                {
                    return false;
                }
            }

            return true;
        }
    }
}
