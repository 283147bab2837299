/*
 * Accepts a Content-Length value only when every character is an ASCII digit. Signs, spaces and
 * separators are rejected. An empty string passes because the loop finds nothing to reject.
 */
namespace LanlaTra.Plugins.Rasp.Validators
{
    /// <summary>
    /// The header "Content-Length" just needs to be an integer.
    /// </summary>
    public class ContentLengthValidator : HeaderValidator
    {
        public override bool IsSafe(string value)
        {
            return IsNumeric(value);
        }

        private static bool IsNumeric(string value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                if (!IsASCIINumber(value[i]))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
