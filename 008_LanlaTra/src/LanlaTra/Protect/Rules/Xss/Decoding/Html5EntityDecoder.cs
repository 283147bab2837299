/*
 * Decodes named character references such as &lt; in one left-to-right pass. Decode finds each ';'
 * and pairs it with the nearest '&' before it. It copies the text between references unchanged and
 * asks ReplaceEntity to append the character for the name in between. ReplaceEntity appends at
 * most one character to the shared StringBuilder, and Decode judges success by whether the builder
 * grew. Decoded output is never rescanned, so "&amp;lt;" becomes "&lt;" rather than "<".
 */
using System;
using System.Text;

namespace LanlaTra.Protect.Rules.Xss.Decoding
{
    /// <summary>
    /// Holds no state, so one instance can be reused across calls.
    /// </summary>
    public class Html5EntityDecoder
    {
        // decodes all occurrences of predefined character entity references: &name;
        // &lt; -> '<', &gt; -> '>', &amp; -> '&', &quot; -> '"' etc;
        // doesn't decode the numerical character references
        public string Decode(string value, out bool decoded)
        {
            // decoded stays false on every early return and becomes true only when ReplaceEntity
            // appends a character.
            decoded = false;

            // A null value throws here because Length is read; InputDecoder returns null and empty
            // input before calling this.
            if (value.Length < 4) // cannot be encoded, minimum is & x ;
            {
                return value;
            }

            int startIndex = value.IndexOf('&');

            if (startIndex == -1)
            {
                return value;
            }

            if (startIndex + 1 > value.Length)
            {
                return value;
            }

            // The search for ';' starts at the first '&', so a ';' earlier in the string is
            // ignored.
            int endIndex = value.IndexOf(';', startIndex);

            if (endIndex == -1)
            {
                return value;
            }

            // Moving back to the last '&' before that ';' pairs the ';' with its nearest '&'. In
            // "a&b&lt;" the ';' is at 6 and startIndex moves from 1 to 3, so "a&b" is copied
            // verbatim and only "&lt;" is tried.
            startIndex = value.LastIndexOf('&', endIndex);

            // Output is never longer than the input, because a decoded reference of at least four
            // characters becomes one character.
            var outStr = new StringBuilder(value.Length);

            for (int i = 0; i < startIndex; i++)
            {
                outStr.Append(value[i]);
            }

            // j tracks the next unconsumed input index, and the final loop copies everything from
            // j to the end.
            int j = startIndex;
            while (true)
            {
                if (startIndex + 1 > value.Length)
                {
                    break;
                }

                j = startIndex + 1;

                // Names of 1 to 7 characters are tried. For "&lt;", j is at 'l' and endIndex - j
                // is 2. Longer candidates are never decoded.
                if (endIndex - j < 8 && endIndex - j > 0 && ReplaceEntity(value, j, endIndex - j, outStr))
                {
                    decoded = true;

                    // Skipping past the ';' keeps the matched name out of the output.
                    j = endIndex + 1;
                }
                else
                {
                    // If the name is unrecognised, the characters from the '&' through the ';'
                    // are copied.
                    j = startIndex;
                    // After this copy j also ends at endIndex + 1, the same as in the success
                    // branch.
                    while (j < endIndex + 1)
                    {
                        outStr.Append(value[j]);

                        j++;
                    }
                }

                // The search resumes after the handled ';', so every later reference is looked for
                // only in unconsumed text.
                startIndex = value.IndexOf('&', j);

                if (startIndex == -1)
                {
                    // With no further '&', j points just past the last ';' and the trailing text
                    // is copied after the loop.
                    break;
                }

                // n marks where the literal text between the previous ';' and the next reference
                // begins.
                int n = endIndex + 1;

                endIndex = value.IndexOf(';', startIndex);

                if (endIndex == -1)
                {
                    // An '&' with no later ';' ends decoding, and the text from j, including that
                    // '&', is copied after the loop.
                    break;
                }

                startIndex = value.LastIndexOf('&', endIndex);

                // Copies the literal text up to the new '&', including any '&' skipped over by
                // LastIndexOf, as in "x;&a&gt;".
                for (int p = n; p < startIndex; p++)
                {
                    outStr.Append(value[p]);
                }
            }

            while (j < value.Length)
            {
                outStr.Append(value[j]);

                j++;
            }

            if (!decoded)
            {
                // Returns the same string instance and discards the builder when no reference was
                // decoded.
                return value;
            }

            return outStr.ToString();
        }

        /// <summary>
        /// Appends the character for the name of length characters starting at i, and returns true
        /// only if something was appended. Matching compares exact characters: lt, gt, amp and quot
        /// are accepted in all-lowercase or all-uppercase, Tab only in that mixed case, and the
        /// rest only in lowercase, so "&amp;Lt;" is not decoded. A length outside 2 to 7 matches no
        /// case.
        /// </summary>
        private bool ReplaceEntity(string value, int i, int length, StringBuilder sb)
        {
            int len = sb.Length;

            char c = value[i];
            // This is read even when length is 1; Decode then passes i = endIndex - 1, so value[i
            // + 1] is the ';' and stays in range.
            char c1 = value[i + 1];
            char chr;
            char chr1;
            char chr2;
            char chr3;

            switch (length)
            {
                case 2:
                    if ((c == 'l' && c1 == 't') ||
                        (c == 'L' && c1 == 'T'))
                    {
                        sb.Append('<');
                    }
                    else if ((c == 'g' && c1 == 't') ||
                             (c == 'G' && c1 == 'T'))
                    {
                        sb.Append('>');
                    }

                    break;
                case 3:
                    char c2 = value[i + 2];

                    if ((c == 'a' && c1 == 'm' && c2 == 'p') ||
                        (c == 'A' && c1 == 'M' && c2 == 'P'))
                    {
                        sb.Append('&');
                    }
                    else if (c == 'T' && c1 == 'a' && c2 == 'b')
                    {
                        sb.Append('\t');
                    }
                    else if (c == 'n' && c1 == 'u' && c2 == 'm')
                    {
                        sb.Append('#');
                    }

                    break;
                case 4:
                    chr = value[i + 2];
                    chr1 = value[i + 3];

                    if ((c == 'q' && c1 == 'u' && chr == 'o' && chr1 == 't') ||
                        (c == 'Q' && c1 == 'U' && chr == 'O' && chr1 == 'T'))
                    {
                        sb.Append('"');
                    }
                    else if (c == 'a' && c1 == 'p' && chr == 'o' && chr1 == 's')
                    {
                        sb.Append('\'');
                    }
                    else if (c == 'l' && c1 == 'p' && chr == 'a' && chr1 == 'r')
                    {
                        sb.Append('(');
                    }
                    else if (c == 'r' && c1 == 'p' && chr == 'a' && chr1 == 'r')
                    {
                        sb.Append(')');
                    }
                    else if (c == 'p' && c1 == 'l' && chr == 'u' && chr1 == 's')
                    {
                        sb.Append('+');
                    }
                    else if (c == 's' && c1 == 'e' && chr == 'm' && chr1 == 'i')
                    {
                        sb.Append(';');
                    }
                    else if (c == 'l' && c1 == 's' && chr == 'q' && chr1 == 'b')
                    {
                        sb.Append('[');
                    }
                    else if (c == 'r' && c1 == 's' && chr == 'q' && chr1 == 'b')
                    {
                        sb.Append(']');
                    }
                    else if (c == 'l' && c1 == 'c' && chr == 'u' && chr1 == 'b')
                    {
                        sb.Append('{');
                    }
                    else if (c == 'r' && c1 == 'c' && chr == 'u' && chr1 == 'b')
                    {
                        sb.Append('}');
                    }

                    break;
                case 5:
                    chr = value[i + 2];
                    chr1 = value[i + 3];
                    chr2 = value[i + 4];

                    if (c == 'c' && c1 == 'o' && chr == 'm' && chr1 == 'm' && chr2 == 'a')
                    {
                        sb.Append(',');
                    }
                    else if (c == 'c' && c1 == 'o' && chr == 'l' && chr1 == 'o' && chr2 == 'n')
                    {
                        sb.Append(':');
                    }

                    break;
                case 6:
                    chr = value[i + 2];
                    chr1 = value[i + 3];
                    chr2 = value[i + 4];
                    chr3 = value[i + 5];

                    if (c == 'p' && c1 == 'e' && chr == 'r' && chr1 == 'i' && chr2 == 'o' && chr3 == 'd')
                    {
                        sb.Append('.');
                    }
                    else if (c == 'l' && c1 == 'b' && chr == 'r' && chr1 == 'a' && chr2 == 'c' && chr3 == 'k')
                    {
                        // Both lbrack and the four-letter lsqb yield '['; in the same way rbrack
                        // and rsqb yield ']', and lbrace and rbrace match lcub and rcub.
                        sb.Append('[');
                    }
                    else if (c == 'r' && c1 == 'b' && chr == 'r' && chr1 == 'a' && chr2 == 'c' && chr3 == 'k')
                    {
                        sb.Append(']');
                    }
                    else if (c == 'e' && c1 == 'q' && chr == 'u' && chr1 == 'a' && chr2 == 'l' && chr3 == 's')
                    {
                        sb.Append('=');
                    }
                    else if (c == 'l' && c1 == 'b' && chr == 'r' && chr1 == 'a' && chr2 == 'c' && chr3 == 'e')
                    {
                        sb.Append('{');
                    }
                    else if (c == 'r' && c1 == 'b' && chr == 'r' && chr1 == 'a' && chr2 == 'c' && chr3 == 'e')
                    {
                        sb.Append('}');
                    }

                    break;
                case 7:
                    chr = value[i + 2];
                    chr1 = value[i + 3];
                    chr2 = value[i + 4];
                    chr3 = value[i + 5];
                    char chr4 = value[i + 6];

                    if (c == 'p' && c1 == 'e' && chr == 'r' && chr1 == 'c' && chr2 == 'e' && chr3 == 'n' && chr4 == 't')
                    {
                        sb.Append('%');
                    }

                    break;
            }

            // A name that matches no branch leaves sb unchanged, so this returns false and Decode
            // copies the raw reference instead.
            return !(len == sb.Length);
        }
    }
}
