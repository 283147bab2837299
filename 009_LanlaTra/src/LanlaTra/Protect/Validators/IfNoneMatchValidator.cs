using System;

namespace LanlaTra.Protect.Validators
{
    /// <summary>
    /// Ported from CS3 - Validates a If-None-Match header meets these requirements:
    ///
    /// `Syntax: If-None-Match: entity-tag or etags token (quoted or weakened (W/"..."))`
    /// </summary>
    public class IfNoneMatchValidator : HeaderValidator
    {
        /// <summary>
        /// Validates a If-None-Match meets these requirements:
        /// 1) either "*" or a weakened value starting with W/"
        /// 2) after the W/" prefix only "0-9", '-' and '"' are allowed
        ///
        /// `Syntax: If-None-Match: entity-tag or etags token (quoted or weakened (W/"..."))`
        /// </summary>
        /// <param name="value">the header to validate</param>
        /// <returns>true if the header is legal, else false</returns>
        public override bool IsSafe(string value)
        {
            // Only an exact "*" passes here; surrounding spaces or "*" inside a list fail, because
            // this value is not trimmed.
            if ("*".Equals(value))
            {
                return true;
            }
            else if (!value.StartsWith("W/\"")) // test for weak (W/ "sdfsdf-as-123-124")
            {
                return false;
            }

            return ValidateSpecific(value);
        }

        /// <summary>
        /// validates "0-9", "a-zA-Z", '-' and '"' after the W/" prefix
        /// </summary>
        /// <param name="iterator">string iterator</param>
        /// <returns>true is it parses as such, else false</returns>
        private static bool ValidateSpecific(string iterator)
        {
            // for every char in value
            for (var i = 3; i < iterator.Length; i++)
            {
                // "0-9-W"
                var c = iterator[i];
                if (!IsASCIINumber(c) && !IsASCIILetter(c) && c != '-' && c != '"')
                {
                    return false;
                }
            }

            return true;
        }
    }
}
