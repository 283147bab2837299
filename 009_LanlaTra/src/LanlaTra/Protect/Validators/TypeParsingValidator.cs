using System;

namespace LanlaTra.Protect.Validators
{
    /// <summary> 
    /// Ported from CS3 - A base class to be shared by the Accept-* HTTP Validators [Type Parsing][AcceptValidator] 
    /// </summary> 
    public abstract class TypeParsingValidator : HeaderValidator
    {
        /// <summary>
        /// Cached so that every Split call reuses a single separator array.
        /// </summary>
        private static readonly char[] CommaSeparator = new[] { ',' };

        protected TypeParsingValidator() 
        { 
        } 

        /// <summary> 
        /// Validates a typical HTTP header which is a comma-separated list of values. Each of the values 
        /// may be validated against an arbitrary, provided, function to determine whether each of
        /// the components of the type-comma-list is a legal value or not.  Their are several Accept-*
        /// Headers called "Type-Parsing Validators" because of the standard semantics for each of these
        /// type-comma-lists.  The process is to split all elements by a comma and then iterate each 
        /// over IsValidAcceptTypeEntry which validates that the item has a value, plus an optional quality
        /// factor.
        /// <p>
        /// (From RFC, outlines the specific structure) As per the HTTP/1.1 specification, the general structure of these 
        /// specific headers is a comma separated list of valid "<i>type</i>[; q=1.00]" entries, e.g.,
        /// "*/*", "*", "x/x", "audio/*;q=0.75", "text/plain;q=0.25".
        /// </p>
        /// </summary> 
        /// <param name="header">the fully qualified header for validation</param>
        /// <returns>True if the header is considered safe, false otherwise</returns>
        internal virtual bool IsValidTypeCommaList(string header)
        {
            // Because empty entries are dropped, ",," and an empty header both pass.
            var entries = header.Split(CommaSeparator, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < entries.Length; i++)
            {
                if (!IsValidAcceptTypeEntry(entries[i].Trim()))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Validates an single type-entry (of a type-comma-list)
        /// </summary>
        /// <param name="token">the entry to validate</param>
        /// <returns>True if the entry is "safe"</returns>
        protected static bool IsValidAcceptTypeEntry(string token)
        {
            var semicolonIndex = token.IndexOf(';');
            if (semicolonIndex != -1)
            {
                var type = token.Substring(0, semicolonIndex).Trim();
                var qualityFactor = token.Substring(semicolonIndex + 1).Trim();

                if (IsValidType(type))
                {
                    // This is always non-null here, since Substring never returns null.
                    if (qualityFactor != null)
                    {
                        return IsValidQualityFactor(qualityFactor);
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                var trimmed = token.Trim();
                if (!IsValidType(trimmed))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The check is case-sensitive and forbids spaces around '='. For example, "q=0.75" passes
        /// and "Q=1" fails. A bare "q=" gives a null substring, and TryParse returns false for it.
        /// </summary>
        private static bool IsValidQualityFactor(string qualityFactor)
        {
            var startsWith = qualityFactor.StartsWith("q=");
            if (startsWith != true)
            {
                return false;
            }
            var substr = qualityFactor.Length > 2 ? qualityFactor.Substring(2) : null;
            try
            {
                // TryParse accepts any float, so "q=5" or "q=-1" pass; no 0..1 range is enforced.
                return float.TryParse(substr, out float v);
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Letters, '+', '/', '*' and '-' are allowed. Digits and '.' fail, so "audio/mp4" is
        /// rejected. An empty type passes.
        /// </summary>
        private static bool IsValidType(string token)
        {
            foreach (var character in token)
            {
                if (!IsASCIILetter(character) &&
                    character != '+' &&
                    character != '/' &&
                    character != '*' &&
                    character != '-')
                {
                    return false;
                }
            }

            return true;
        }
    }
}
