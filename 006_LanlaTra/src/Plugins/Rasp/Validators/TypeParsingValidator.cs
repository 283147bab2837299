using System;

namespace LanlaTra.Plugins.Rasp.Validators
{
    /// <summary>
    /// Serves as a base class for a lot of similar headers. They:
    /// -need to be split by ',' into an array
    /// -then each item of that array need to may potentially need to be
    /// split on the ';' into an array
    /// 
    /// Then by checking both of those cases, we can write a generic
    /// method for checking both of these cases. There are a couple of
    /// header fields that use this pattern, so we created this class
    /// to hold similar code.
    /// </summary>
    public abstract class TypeParsingValidator : HeaderValidator
    {
        private static readonly char[] COMMA = new char[] { ',' };

        /// <summary>
        /// Entries are separated by commas, and empty entries are dropped. An empty header passes.
        /// Subclasses can override this for other header formats.
        /// </summary>
        internal virtual bool IsValidAcceptHeader(string value)
        {
            // It could be 1 value, or it could be an array split on ,
            // Also, it could be in the same formats, but with priority ;q=0.9
            string[] entries = value.Split(
                COMMA, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < entries.Length; i++)
            {
                // e.g. text/plain;q=0.9
                // e.g. text/plain
                if (!IsValidAcceptTypeEntry(entries[i].Trim()))
                {
                    return false;
                }
            }
            return true;
        }

        protected static bool IsValidAcceptTypeEntry(string token)
        {
            // Only the first ';' is split off. In "a/b;q=1;x=2" the q part is "q=1;x=2", which
            // fails the float parse.
            int a = token.IndexOf(';');
            string type;
            string q;
            if (a != -1)
            {
                // e.g. text/plain;q=0.9
                type = token.Substring(0, a).Trim();
                q = token.Substring(a + 1).Trim();
            }
            else
            {
                // e.g. text/plain
                type = token.Trim();
                q = null;
            }
            if (!ValidateAcceptType(type)) { return false; }
            if (q != null && !ValidateQValue(q)) { return false; }
            return true;
        }

        private static bool ValidateQValue(string q)
        {
            // The q string must start with lowercase "q=". A bare "q=" passes null to TryParse,
            // which returns false.
            if (!q.StartsWith("q=")) { return false; }
            string qVal = q.Length > "q=".Length ?
                q.Substring("q=".Length) : null;
            try
            {
                float a;
                // float.TryParse uses the current culture, so whether "0.9" parses depends on the
                // thread's number format.
                return float.TryParse(qVal, out a);
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Only letters and '+', '/', '*', '-' are allowed. Digits are rejected, so "audio/mp4"
        /// fails.
        /// </summary>
        private static bool ValidateAcceptType(string type)
        {
            // First, make sure that the value is in the correct format:
            for (int i = 0; i < type.Length; i++)
            {
                char c = type[i];
                if (!IsASCIILetter(c))
                {
                    switch (c)
                    {
                        case '+':
                        case '/':
                        case '*':
                        case '-':
                            break;
                        default:
                            return false;
                    }
                }
            }
            return true;
        }
    }
}
