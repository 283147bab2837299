using System;

namespace LanlaTra.Protect.Validators
{
    /// <summary>
	/// Base class for all header validation.
	/// </summary>
	public abstract class HeaderValidator
    {
        /// <summary>
        /// Determines the validity of the HTTP Header
        /// </summary>
        /// <param name="value">The HTTP Header</param>
        /// <returns><b>true</b> if the <paramref name="value"/> represents a safe HTTP Header; otherwise, <b>false</b>.</returns>
        public abstract bool IsSafe(string value);


        /// <summary>
        /// Determines if a <c>System.Char</c> represents an Upper or Lower ASCII letter.
        /// </summary>
        /// <param name="c">The <c>System.Char</c> of interest.</param>
        /// <returns>True if the character is an ASCII letter; otherwise, False.</returns>
        protected static bool IsASCIILetter(char c) => (c > 64 && c < 91) || (c > 96 && c < 123);

        /// <summary>
        /// Determines if a character represents an ASCII number.
        /// </summary>
        /// <param name="c">The char of interest.</param>
        /// <returns>True if the character is an ASCII number; otherwise, False.</returns>
        protected static bool IsASCIINumber(char c) => c > 47 && c < 58;
    }
}
