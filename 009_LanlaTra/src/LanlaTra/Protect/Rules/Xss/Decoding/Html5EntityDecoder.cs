/*
 * Decodes a small fixed set of named HTML character references, such as "&lt;" or "&colon;", in
 * one left-to-right pass. Decode finds each ';', backs up to the nearest '&' before it, and asks
 * Lookup whether the text between them names a known entity. Lookup appends the replacement
 * character to the shared StringBuilder itself and reports success by whether the builder grew.
 * Text between entities, and any unmatched "&name;", is copied through unchanged. The decoded flag
 * tells callers whether anything changed, and the original string instance is returned when
 * nothing did.
 */
using System;
using System.Text;

namespace LanlaTra.Protect.Rules.Xss.Decoding
{
    public class Html5EntityDecoder
    {
        /// <summary>
        /// Returns the input unchanged for strings shorter than 4 characters, or with no '&amp;'
        /// that has a ';' after it. Example: "a&amp;lt;b" copies "a", decodes "lt" to '&lt;', then
        /// copies the tail "b", giving "a&lt;b" with decoded set to true.
        /// </summary>
        public string Decode(string value, out bool decoded)
        {
            decoded = false;
            if (value.Length < 4)
            {
                return value;
            }

            var i = value.IndexOf('&');
            if (i == -1)
            {
                return value;
            }

            if (i + 1 > value.Length)
            {
                return value;
            }

            var semi = value.IndexOf(';', i);
            if (semi == -1)
            {
                return value;
            }
            // Backing up to the last '&' before the ';' makes the entity name the shortest
            // possible run. In "&x&amp;" the "&x" is copied as text and only "amp" is looked up,
            // giving "&x&".
            i = value.LastIndexOf('&', semi);

            var builder = new StringBuilder(value.Length);
            // Everything before the first entity candidate is copied verbatim.
            for (var k = 0; k < i; k++)
            {
                builder.Append(value[k]);
            }
            var begin = i;
            while (i + 1 <= value.Length) // end of string exception
            {
                // Each pass handles the candidate running from i ('&') to semi (';'). On both
                // branches begin ends just past semi, so the next search for '&' starts after this
                // entity.
                begin = i + 1;
                var count = semi - begin;
                // count is the name length between '&' and ';'. Zero rules out "&;", and the bound
                // of 7 matches the longest name Lookup knows, "percent". Names outside 1..7 are
                // treated as unmatched.
                if (count > 0 && count < 8 && Lookup(value, begin, count, builder))
                {
                    decoded = true;
                    begin = semi + 1;
                }
                else
                {
                    // An unmatched entity is copied with its '&', name and ';', e.g. "&foo;"
                    // stays "&foo;".
                    begin = i;
                    while (begin < semi + 1)
                    {
                        builder.Append(value[begin++]);
                    }
                }
                i = value.IndexOf('&', begin);
                if (i == -1)
                {
                    break;
                }
                // Remembers where the handled entity ended, so the plain text from there up to the
                // next candidate '&' can be copied below.
                var skippedEnd = semi + 1;
                // If another '&' exists but no ';' follows it, the loop ends and the trailing copy
                // emits the rest of the string, that '&' included.
                semi = value.IndexOf(';', i);
                if (semi == -1)
                {
                    break;
                }
                i = value.LastIndexOf('&', semi);
                // Adjacent entities, e.g. "&lt;&gt;", leave nothing in between.
                if (i == skippedEnd)
                {
                    continue; //don't need to copy anything between the entities
                }
                if (skippedEnd >= value.Length)
                {
                    continue; // last of string, nothing to append
                }
                // Copies the plain text between the end of the last entity and the '&' of the next
                // candidate, including any extra '&' characters in it.
                for (var k = skippedEnd; k < i; k++)
                {
                    builder.Append(value[k]);
                }
            }

            // Both loop exits leave begin one past the last ';' handled, so this copies everything
            // after the final processed entity.
            while (begin < value.Length)
            {
                builder.Append(value[begin++]);
            }

            // When nothing was decoded, the original value itself is returned and the builder's
            // copy is discarded. decoded is true only if Lookup matched at least once.
            return decoded ? builder.ToString() : value;
        }

        /// <summary>
        /// Appends at most one character for the name of width w starting at begin, and returns
        /// true exactly when it did. Matching is case-sensitive: lt, gt, amp and quot also accept
        /// their all-uppercase forms, Tab needs its capital T, and every other name is lowercase
        /// only, so "&amp;Lt;" or "&amp;Colon;" stays undecoded.
        /// </summary>
        private bool Lookup(string value, int begin, int w, StringBuilder builder)
        {
            // The builder length before the switch is the only record of success; no branch
            // appends more than once.
            var length = builder.Length;
#pragma warning disable IDE0010 // Add missing cases - simpler than listing each one
            switch (w)
            {
                case 2:
                    var c1 = value[begin];
                    var c2 = value[begin + 1];
                    if ((c1 == 'l' && c2 == 't') || (c1 == 'L' && c2 == 'T'))
                    {
                        builder.Append('<');
                    }
                    else if ((c1 == 'g' && c2 == 't') || (c1 == 'G' && c2 == 'T'))
                    {
                        builder.Append('>');
                    }
                    break;
                case 3:
                    c1 = value[begin];
                    c2 = value[begin + 1];
                    var c3 = value[begin + 2];
                    if ((c1 == 'a' && c2 == 'm' && c3 == 'p') || (c1 == 'A' && c2 == 'M' && c3 == 'P'))
                    {
                        builder.Append('&');
                    }
                    else if (c1 == 'T' && c2 == 'a' && c3 == 'b')
                    {
                        builder.Append('\t');
                    }
                    else if (c1 == 'n' && c2 == 'u' && c3 == 'm')
                    {
                        builder.Append('#');
                    }
                    break;
                case 4:
                    c1 = value[begin];
                    c2 = value[begin + 1];
                    c3 = value[begin + 2];
                    var c4 = value[begin + 3];
                    if ((c1 == 'q' && c2 == 'u' && c3 == 'o' && c4 == 't') || (c1 == 'Q' && c2 == 'U' && c3 == 'O' && c4 == 'T'))
                    {
                        builder.Append('"');
                    }
                    else if ((c1 == 'a' && c2 == 'p' && c3 == 'o' && c4 == 's'))
                    {
                        builder.Append('\'');
                    }
                    else if (c1 == 'l' && c2 == 'p' && c3 == 'a' && c4 == 'r')
                    {
                        builder.Append('(');
                    }
                    else if (c1 == 'r' && c2 == 'p' && c3 == 'a' && c4 == 'r')
                    {
                        builder.Append(')');
                    }
                    else if (c1 == 'p' && c2 == 'l' && c3 == 'u' && c4 == 's')
                    {
                        builder.Append('+');
                    }
                    else if (c1 == 's' && c2 == 'e' && c3 == 'm' && c4 == 'i')
                    {
                        builder.Append(';');
                    }
                    else if (c1 == 'l' && c2 == 's' && c3 == 'q' && c4 == 'b')
                    {
                        builder.Append('[');
                    }
                    else if (c1 == 'r' && c2 == 's' && c3 == 'q' && c4 == 'b')
                    {
                        builder.Append(']');
                    }
                    else if (c1 == 'l' && c2 == 'c' && c3 == 'u' && c4 == 'b')
                    {
                        builder.Append('{');
                    }
                    else if (c1 == 'r' && c2 == 'c' && c3 == 'u' && c4 == 'b')
                    {
                        builder.Append('}');
                    }
                    break;
                case 5:
                    c1 = value[begin];
                    c2 = value[begin + 1];
                    c3 = value[begin + 2];
                    c4 = value[begin + 3];
                    var c5 = value[begin + 4];
                    if ((c1 == 'c' && c2 == 'o' && c3 == 'm' && c4 == 'm' && c5 == 'a'))
                    {
                        builder.Append(',');
                    }
                    else if (c1 == 'c' && c2 == 'o' && c3 == 'l' && c4 == 'o' && c5 == 'n')
                    {
                        builder.Append(':');
                    }
                    break;
                case 6:
                    c1 = value[begin];
                    c2 = value[begin + 1];
                    c3 = value[begin + 2];
                    c4 = value[begin + 3];
                    c5 = value[begin + 4];
                    var c6 = value[begin + 5];
                    if ((c1 == 'p' && c2 == 'e' && c3 == 'r' && c4 == 'i' && c5 == 'o' && c6 == 'd'))
                    {
                        builder.Append('.');
                    }
                    else if ((c1 == 'l' && c2 == 'b' && c3 == 'r' && c4 == 'a' && c5 == 'c' && c6 == 'k'))
                    {
                        // The four-letter lsqb/rsqb and the six-letter lbrack/rbrack both give
                        // square brackets, and lcub/rcub and lbrace/rbrace both give curly braces.
                        builder.Append('[');
                    }
                    else if ((c1 == 'r' && c2 == 'b' && c3 == 'r' && c4 == 'a' && c5 == 'c' && c6 == 'k'))
                    {
                        builder.Append(']');
                    }
                    else if ((c1 == 'e' && c2 == 'q' && c3 == 'u' && c4 == 'a' && c5 == 'l' && c6 == 's'))
                    {
                        builder.Append('=');
                    }
                    else if ((c1 == 'l' && c2 == 'b' && c3 == 'r' && c4 == 'a' && c5 == 'c' && c6 == 'e'))
                    {
                        builder.Append('{');
                    }
                    else if ((c1 == 'r' && c2 == 'b' && c3 == 'r' && c4 == 'a' && c5 == 'c' && c6 == 'e'))
                    {
                        builder.Append('}');
                    }
                    break;
                case 7:
                    c1 = value[begin];
                    c2 = value[begin + 1];
                    c3 = value[begin + 2];
                    c4 = value[begin + 3];
                    c5 = value[begin + 4];
                    c6 = value[begin + 5];
                    var c7 = value[begin + 6];
                    // percent is the only seven-letter name, which is why Decode caps name length
                    // below 8.
                    if ((c1 == 'p' && c2 == 'e' && c3 == 'r' && c4 == 'c' && c5 == 'e') && (c6 == 'n' && c7 == 't'))
                    {
                        builder.Append('%');
                    }
                    break;
                // A one-letter name such as "&x;" lands here and appends nothing, so Decode copies
                // it as text.
                default:
                    {
                        break;
                    }
            }
#pragma warning restore IDE0010 // Add missing cases
            return !(length == builder.Length);
        }
    }
}
