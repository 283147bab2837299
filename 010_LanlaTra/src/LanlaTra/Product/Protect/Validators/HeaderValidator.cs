namespace LanlaTra.Product.Protect.Validators
{
    /// <summary>
    /// Abstract header validator.
    /// </summary>
    public abstract class HeaderValidator
    {
        /// <summary>
        /// Determines whether value contains only allowed characters.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>True if value contains only allowed characters; otherwise, false.</returns>
        public abstract bool IsSafe(string value);

        /// <summary>
        /// Is a ASCII Letter..
        /// </summary>
        /// <param name="c">The character.</param>
        /// <returns>True if ASCII Letter; otherwise, false.</returns>
        protected static bool IsASCIILetter(char c)
        {
            // The bounds exclude '@', '[', '`' and '{', leaving exactly A–Z and a–z; non-ASCII
            // letters fail.
            return (c > '@' && c < '[') ||
                   (c > '`' && c < '{');
        }

        /// <summary>
        /// Determines if ASCIINumber.
        /// </summary>
        /// <param name="c">The character.</param>
        /// <returns>True if a ASCII Number; otherwise, false.</returns>
        protected static bool IsASCIINumber(char c)
        {
            // The exclusive bounds around '/' and ':' leave exactly 0–9.
            return c > '/' && c < ':';
        }
    }
}
