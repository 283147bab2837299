namespace DalteNo.Configurations.Utilities
{
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Provides a consistent interface for interning strings when possible.
    /// </summary>
    public static class SafeStringIntern
    {
        /// <summary>
        /// Interns a string if not null, otherwise returns null.
        /// </summary>
        /// <param name="input">String to intern.</param>
        /// <returns>Resultant intern'd string.</returns>
        [return: NotNullIfNotNull("input")]
        public static string Intern(string input)
        {
            if (input is not null)
            {
                // string.Intern throws on null, so null is returned as is; interned strings stay
                // alive for the life of the process.
                return string.Intern(input);
            }

            return input;
        }
    }
}
