/*
 * Decodes a small fixed set of named HTML character references in a string and leaves everything
 * else as written. Decode walks the string span by span. A span runs from the '&' nearest a ';' to
 * that ';'. Text between spans is copied unchanged, and each name is handed to ReplaceEntity,
 * which appends the matching character to the shared StringBuilder. ReplaceEntity reports a hit
 * only by whether the builder grew, so each of its branches appends exactly one character or
 * nothing. When no span decodes, the caller gets the original string back and the flag stays
 * false.
 */
using System;
using System.Text;

namespace LanlaTra.Product.Protect.Rules.Xss.Decoding
{
    public class Html5EntityDecoder
    {
        /// <summary>
        /// Decodes HTMLEntities using Html5 rules
        /// </summary>
        /// <param name="value">Value for decoding</param>
        /// <param name="decoded">True if Entities are decoded</param>
        /// <returns>Decoded string</returns>
        public string Decode(string value, out bool decoded)
        {
            // Becomes true only after ReplaceEntity appends a character; every path that decodes
            // nothing leaves it false.
            decoded = false;

            // Fastest way to determine if string doesn't contain html
            if (value.Length > 3)
            {
                // Reaching here means the string has at least four characters, the length of the
                // shortest decodable span such as "&lt;"; a string with no '&' comes back as it
                // is.
                var index = value.IndexOf('&');
                if (index == -1 || index + 1 > value.Length)
                {
                    return value;
                }
                // The ';' search starts at the first '&', so a ';' before it is ignored; a '&'
                // with no later ';' means nothing can decode.
                var macro_end = value.IndexOf(';', index);
                if (macro_end == -1)
                {
                    return value;
                }

                // Moving to the last '&' before the ';' makes the span as short as possible: in "a
                // & b &lt;", index moves from 2 to 6 and "a & b " is copied as prefix text.
                index = value.LastIndexOf('&', macro_end);

                // A capacity of the input length is enough, because a replaced span of four or
                // more characters becomes one character and all other text is copied unchanged.
                var decodedOutput = new StringBuilder(value.Length);
                int i = 0;

                // If first & is not 0 add everything up it to the output
                if (i < index)
                {
                    while (i < index)
                    {
                        decodedOutput.Append(value[i]);
                        i++;
                    }
                }

                // then do do our checks
                i = index;
                // Each pass handles one '&'...';' span. macro_end is the next ';' and index is the
                // last '&' before it.
                while (index + 1 <= value.Length)
                {
                    i = index + 1;
                    // The entity name lies between '&' and ';'. For "&lt;" it is "lt", length 2.
                    // Names of 8 or more characters are not looked up.
                    int entityLength = macro_end - i;

                    // entityLength > 0 keeps "&;" away from ReplaceEntity, which reads value[i +
                    // 1] before its switch; with a length of 0 that index would lie past the ';'.
                    if (entityLength > 0 && entityLength < 8 && ReplaceEntity(value, i, entityLength, decodedOutput))
                    {
                        decoded = true;
                        // A hit moves past the ';'. A miss copies the '&', the name and its ';'.
                        i = macro_end + 1;
                    }
                    else
                    {
                        // If no match, copy the entity as it is
                        i = index;
                        // The unmatched span is copied from its '&' through its ';', so "&foo;"
                        // stays as written.
                        while (i < macro_end + 1)
                        {
                            decodedOutput.Append(value[i]);
                            i++;
                        }
                    }

                    // Both branches leave i just past the ';', so this search cannot find the span
                    // just handled.
                    index = value.IndexOf('&', i);
                    if (index == -1)
                    {
                        // With no further '&', the loop ends and the tail from i is copied below.
                        break;
                    }

                    // j keeps the position right after the handled ';' before macro_end moves on
                    // to the next span.
                    int j = macro_end + 1;
                    macro_end = value.IndexOf(';', index);
                    if (macro_end == -1)
                    {
                        // A '&' with no later ';' ends decoding, and the remainder copy below
                        // emits it as written.
                        break;
                    }

                    index = value.LastIndexOf('&', macro_end);

                    // When the next span starts right after the previous ';', index equals j and
                    // there is no text between them: in "&lt;&gt;", j and index are both 4.
                    if (j < value.Length && index != j)
                    {
                        // Append the text between the entities
                        for (; j < index; j++)
                        {
                            decodedOutput.Append(value[j]);
                        }
                    }
                }

                // Copy the remainder of the string
                while (i < value.Length)
                {
                    // i is just past the last handled ';', so this copies any trailing text,
                    // including a final '&' that has no ';' after it.
                    decodedOutput.Append(value[i]);
                    i++;
                }

                // With no replacement, the builder is discarded and the input instance itself is
                // returned.
                if (decoded)
                {
                    return decodedOutput.ToString();
                }

                return value;
            }

            return value;
        }

        /// <summary>
        /// Replaces the entity at index i in value with the corresponding character
        /// </summary>
        /// <param name="value">String containing entity</param>
        /// <param name="i">Position of entity</param>
        /// <param name="length">Length of entity</param>
        /// <param name="sb">(StringBuilder) for appending result</param>
        /// <returns>True if the entity was replaced</returns>
        private bool ReplaceEntity(string value, int i, int length, StringBuilder sb)
        {
            // The builder length taken before the switch is the only hit signal: a branch that
            // appends nothing leaves it unchanged.
            int sb_len = sb.Length;

            // Reading value[i + 1] here depends on the caller passing a length of at least 1, so
            // that index is at worst the closing ';'.
            char c0 = value[i];
            char c1 = value[i + 1];
            char c2;
            char c3;
            char c4;
            char c5;
            char c6;

            // Do a switch based on the length of the entity
            switch (length)
            {
                // Only the all-lowercase or all-uppercase forms match, here and for amp: "&Lt;"
                // appends nothing and is copied as written.
                case 2:
                    if ((c0 == 'l' && c1 == 't') || (c0 == 'L' && c1 == 'T'))
                    {
                        sb.Append('<');
                    }
                    else if ((c0 == 'g' && c1 == 't') || (c0 == 'G' && c1 == 'T'))
                    {
                        sb.Append('>');
                    }
                    break;

                // Tab matches only with this exact casing. "#60" also has length 3 but starts with
                // '#', so numeric references match no branch and stay as written.
                case 3:
                    c2 = value[i + 2];
                    if ((c0 == 'a' && c1 == 'm' && c2 == 'p') || (c0 == 'A' && c1 == 'M' && c2 == 'P'))
                    {
                        sb.Append('&');
                    }
                    else if ((c0 == 'T' && c1 == 'a' && c2 == 'b'))
                    {
                        sb.Append('\t');
                    }
                    else if (c0 == 'n' && c1 == 'u' && c2 == 'm')
                    {
                        sb.Append('#');
                    }

                    break;

                // Of the four-letter names, only quot also accepts an all-uppercase form.
                case 4:
                    c2 = value[i + 2];
                    c3 = value[i + 3];
                    if ((c0 == 'q' && c1 == 'u' && c2 == 'o' && c3 == 't') || (c0 == 'Q' && c1 == 'U' && c2 == 'O' && c3 == 'T'))
                    {
                        sb.Append('"');
                    }
                    else if (c0 == 'a' && c1 == 'p' && c2 == 'o' && c3 == 's')
                    {
                        sb.Append('\'');
                    }
                    else if (c0 == 'l' && c1 == 'p' && c2 == 'a' && c3 == 'r')
                    {
                        sb.Append('(');
                    }
                    else if (c0 == 'r' && c1 == 'p' && c2 == 'a' && c3 == 'r')
                    {
                        sb.Append(')');
                    }
                    else if (c0 == 'p' && c1 == 'l' && c2 == 'u' && c3 == 's')
                    {
                        sb.Append('+');
                    }
                    else if (c0 == 's' && c1 == 'e' && c2 == 'm' && c3 == 'i')
                    {
                        sb.Append(';');
                    }
                    else if (c0 == 'l' && c1 == 's' && c2 == 'q' && c3 == 'b')
                    {
                        sb.Append('[');
                    }
                    else if (c0 == 'r' && c1 == 's' && c2 == 'q' && c3 == 'b')
                    {
                        sb.Append(']');
                    }
                    else if (c0 == 'l' && c1 == 'c' && c2 == 'u' && c3 == 'b')
                    {
                        sb.Append('{');
                    }
                    else if (c0 == 'r' && c1 == 'c' && c2 == 'u' && c3 == 'b')
                    {
                        sb.Append('}');
                    }
                    break;

                case 5:
                    c2 = value[i + 2];
                    c3 = value[i + 3];
                    c4 = value[i + 4];

                    if (c0 == 'c' && c1 == 'o' && c2 == 'm' && c3 == 'm' && c4 == 'a')
                    {
                        sb.Append(',');
                    }
                    else if (c0 == 'c' && c1 == 'o' && c2 == 'l' && c3 == 'o' && c4 == 'n')
                    {
                        sb.Append(':');
                    }
                    break;

                // lbrack and lbrace yield the same characters as the four-letter lsqb and lcub,
                // and rbrack and rbrace the same as rsqb and rcub.
                case 6:
                    c2 = value[i + 2];
                    c3 = value[i + 3];
                    c4 = value[i + 4];
                    c5 = value[i + 5];
                    if (c0 == 'p' && c1 == 'e' && c2 == 'r' && c3 == 'i' && c4 == 'o' && c5 == 'd')
                    {
                        sb.Append('.');
                    }
                    else if (c0 == 'l' && c1 == 'b' && c2 == 'r' && c3 == 'a' && c4 == 'c' && c5 == 'k')
                    {
                        sb.Append('[');
                    }
                    else if (c0 == 'r' && c1 == 'b' && c2 == 'r' && c3 == 'a' && c4 == 'c' && c5 == 'k')
                    {
                        sb.Append(']');
                    }
                    else if (c0 == 'e' && c1 == 'q' && c2 == 'u' && c3 == 'a' && c4 == 'l' && c5 == 's')
                    {
                        sb.Append('=');
                    }
                    else if (c0 == 'l' && c1 == 'b' && c2 == 'r' && c3 == 'a' && c4 == 'c' && c5 == 'e')
                    {
                        sb.Append('{');
                    }
                    else if (c0 == 'r' && c1 == 'b' && c2 == 'r' && c3 == 'a' && c4 == 'c' && c5 == 'e')
                    {
                        sb.Append('}');
                    }
                    break;

                // percent is the only seven-letter name; any other seven-letter name appends
                // nothing.
                case 7:
                    c2 = value[i + 2];
                    c3 = value[i + 3];
                    c4 = value[i + 4];
                    c5 = value[i + 5];
                    c6 = value[i + 6];
                    if (c0 == 'p' && c1 == 'e' && c2 == 'r' && c3 == 'c' && c4 == 'e' && c5 == 'n' && c6 == 't')
                    {
                        sb.Append('%');
                    }
                    break;
            }

            // Test whether we have added ourselves
            return !(sb_len == sb.Length);
        }
    }
}
