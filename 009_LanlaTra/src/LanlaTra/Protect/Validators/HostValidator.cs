/*
 * Accepts a Host value made only of ASCII letters, digits, '.', ':' and '-'.
 */
namespace LanlaTra.Protect.Validators
{
    public class HostValidator : HeaderValidator
    {
        public override bool IsSafe(string value)
        {
            return IsValidHostChars(value);
        }

        private static bool IsValidHostChars(string host)
        {
            // An empty value passes. Brackets are not allowed, so "[::1]" is rejected, while
            // "example.com:8080" passes.
            for (var idx = 0; idx < host.Length; idx++)
            {
                var c = host[idx];
                if (!IsASCIILetter(c) && !IsASCIINumber(c) && c != '.' && c != ':' && c != '-')
                {
                    return false;
                }
            }

            return true;
        }
    }
}
