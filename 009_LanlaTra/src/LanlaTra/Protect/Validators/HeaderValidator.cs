/*
 * Base for header checks: each subclass implements IsSafe, using the shared ASCII letter and digit
 * tests.
 */
using DalteNo.TeamServerMessages;

namespace LanlaTra.Protect.Validators
{
    public abstract class HeaderValidator
    {
        public abstract bool IsSafe(string value);

        protected static bool IsASCIILetter(char c)
        {
            // '@' and '[' bound A-Z, and '`' and '{' bound a-z.
            return c > '@' && c < '[' || c > '`' && c < '{';
        }

        protected static bool IsASCIINumber(char c)
        {
            return c > '/' && c < ':';
        }
    }
}
