/*
 * Base for headers shaped like "type;q=0.9, type;q=0.8". The value is split on commas, each entry
 * is trimmed, and each entry is cut at its first ';' into a type and an optional parameter. The
 * type may hold only ASCII letters and '+', '/', '*', '-'. The parameter must be "q=" followed by
 * a number that float.TryParse accepts.
 */
using System;


namespace LanlaTra.Protect.Validators
{
    /// <summary>
    /// Base class for validators that need to parse a header value for E.G. "type;q=.9, type; q=.8"
    /// </summary>
    public abstract class TypeParsingValidator : HeaderValidator
    {
        private static readonly char[] COMMA = new[] { ',' };

        /// <summary>
        /// Expects a non-null value, because Split is called directly; AcceptValidator overrides
        /// this to accept null or empty first.
        /// </summary>
        internal virtual bool IsValidAcceptHeader(string value)
        {
            string[] types = value.Split(COMMA, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < types.Length; i++)
            {
                if (!IsValidAcceptTypeEntry(types[i].Trim()))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Represents an accept header token, looks like MEDIA TYPE + ; + OPERATOR + STRING
        /// plugins also sometimes send multiple e.g. gzip, deflate, br, zstd
        /// sends *
        /// All of these are valid.
        /// </summary>
        protected static bool IsValidAcceptTypeEntry(string token)
        {
            // Only the first ';' splits the entry, so "text/html;q=0.9;level=1" leaves
            // "q=0.9;level=1" as the value, which then fails to parse.
            int q = token.IndexOf(';');
            string type, value;

            if (q != -1)
            {
                type = token.Substring(startIndex: 0, length: q).Trim();
                value = token.Substring(q + 1).Trim();
            }
            else
            {
                type = token.Trim();
                value = null;
            }

            if (!ValidateAcceptType(type))
            {
                return false;
            }

            if (value != null && !ValidateQValue(value))
            {
                return false;
            }
            return true;
        }

        private static bool ValidateQValue(string q)
        {
            // The parameter must start with lowercase "q=" exactly; "Q=0.5" and "charset=x" fail.
            if (!q.StartsWith("q="))
            {
                return false;
            }

            // "q=" alone gives null, which float.TryParse rejects, so the entry fails.
            string qValue = q.Length > 2 ? q.Substring(2) : null;
            try
            {
                if (float.TryParse(qValue, out _))
                {
                    return true;
                }
            }
            catch (Exception) { }

            return false;
        }

        private static bool ValidateAcceptType(string type)
        {
            for (int i = 0; i < type.Length; i++)
            {
                char ch = type[i];
                if (
                       !IsASCIILetter(ch)
                    && ch != '+'
                    && ch != '/'
                    && ch != '*'
                    && ch != '-')
                {
                    return false;
                }
            }
            return true;
        }
    }
}
