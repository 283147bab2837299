/*
 * Checks an Accept header value entry by entry: each comma-separated entry must have a media type
 * made only of characters accepted by IsASCIILetter or '+', '/', '*', '-', optionally followed by
 * a q= value that parses as a float. One bad entry rejects the whole header. IsValidAcceptHeader
 * is virtual so derived validators can replace it, while the entry check is a shared protected
 * helper.
 */
namespace LanlaTra.Product.Protect.Validators
{
    public abstract class TypeParsingValidator : HeaderValidator
    {
        private static readonly char[] COMMA = { ',' };

        internal virtual bool IsValidAcceptHeader(string value)
        {
            var outerIndex = 0;
            // Empty entries are dropped, so an empty or all-comma value produces no tokens and
            // passes.
            var tokens = value.Split(COMMA, System.StringSplitOptions.RemoveEmptyEntries);
            while (outerIndex < tokens.Length)
            {
                var token = tokens[outerIndex].Trim();
                if (!IsValidAcceptTypeEntry(token))
                {
                    return false;
                }

                outerIndex++;
            }

            return true;
        }

        protected static bool IsValidAcceptTypeEntry(string token)
        {
            string mimeType;
            string qValue = null;
            // Only the first ';' splits, so "text/html;q=0.5;level=1" gives the q part
            // "q=0.5;level=1", which fails float parsing.
            var idx = token.IndexOf(';');
            if (idx != -1)
            {
                mimeType = token.Substring(0, idx).Trim();
                qValue = token.Substring(idx + 1).Trim();
            }
            else
            {
                mimeType = token.Trim();
            }
            if (!ValidateAcceptType(mimeType))
            {
                return false;
            }
            if (qValue != null && !ValidateQValue(qValue))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Needs the exact prefix "q=", and no range is checked: "q=0.8" and "q=5" pass, while a
        /// bare "q=" leaves null, which TryParse rejects.
        /// </summary>
        private static bool ValidateQValue(string q)
        {
            if (!q.StartsWith("q="))
            {
                return false;
            }
            var qValue = q.Length > 2 ? q.Substring(2) : null;
            try
            {
                return float.TryParse(qValue, out float toss);
            }
            catch (System.Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// An empty type passes, so an entry such as ";q=1" is accepted.
        /// </summary>
        private static bool ValidateAcceptType(string type)
        {
            var ix = 0;
            while (ix < type.Length)
            {
                var ch = type[ix];
                if (!IsASCIILetter(ch)
                    && ch != '+'
                    && ch != '/'
                    && ch != '*'
                    && ch != '-')
                {
                    return false;
                }
                ix++;
            }
            return true;
        }
    }
}
