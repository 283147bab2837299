namespace LanlaTra.Protect.Validators
{
    /// <summary>
    /// Ported from CS3 - Pragma Header Validator
    /// </summary>
    public class PragmaValidator : HeaderValidator
    {
        /// <summary>
        /// Validates the Pragma Header as specified by RFC 2068/2616
        ///
        /// `free-ranging token or the token "no-cache"`
        /// </summary>
        /// <param name="value">the header to validate</param>
        /// <returns>true if the header is legal, else false</returns>
        public override bool IsSafe(string value)
        {
            return ValidateSpecific(value);
        }

        /// <summary>
        /// Only letters, digits and '-' are accepted, so "no-cache" passes but "a=b" or spaces
        /// fail. An empty value passes.
        /// </summary>
        private static bool ValidateSpecific(string iterator)
        {
            // validates a-z, A-z, 0-9, -
            for (var i = 0; i < iterator.Length; i++)
            {
                var c = iterator[i];
                if (!IsASCIILetter(c) &&
                    !IsASCIINumber(c) &&
                     c != '-')
                {
                    return false;
                }
            }

            return true;
        }
    }
}
