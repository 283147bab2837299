namespace LanlaTra.Plugins.Rasp.Validators
{
    /// <summary>
    /// All header validators must have this behavior.
    /// </summary>
    public abstract class HeaderValidator
    {
        /// <summary>
        /// Will return true if the value is safe for the chosen header. 
        /// </summary>
        /// <param name="value">	The header value, after splitting it from
        /// its header and the semicolon.</param>
        public abstract bool IsSafe(string value);

        /// <summary>
        /// 65-90 are 'A'-'Z' and 97-122 are 'a'-'z'. Non-ASCII letters such as 'é' return false.
        /// </summary>
        protected static bool IsASCIILetter(char c)
        {
            return (c > 64 && c < 91) || (c > 96 && c < 123);
        }

        /// <summary>
        /// 48-57 are '0'-'9'. Other Unicode digits are not accepted.
        /// </summary>
        protected static bool IsASCIINumber(char c)
        {
            return c > 47 && c < 58;
        }
    }
}
