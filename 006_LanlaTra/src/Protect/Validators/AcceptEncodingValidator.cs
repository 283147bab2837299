using System.Text;

namespace LanlaTra.Protect.Validators
{
    /// <summary>
    /// Handles HttpRequest Header Accept-Encoding
    /// </summary>
    public class AcceptEncodingValidator : TypeParsingValidator
    {
        /// <summary>
        /// <see cref="HeaderValidator.IsSafe(string)"/>
        /// </summary>
        public override bool IsSafe(string value)
        {
            // Each comma-separated entry is checked as a media-type token with an optional q
            // value.
            return IsValidAcceptHeader(value);
        }
    }
}
