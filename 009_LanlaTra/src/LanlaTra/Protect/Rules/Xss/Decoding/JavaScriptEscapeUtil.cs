using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LanlaTra.Protect.Rules.Xss.Decoding
{
    /// <summary>
    /// Holds no static fields; every method works only on its arguments.
    /// </summary>
    public static class JavaScriptEscapeUtil
    {
        /// <summary>
        /// Null or empty input comes back as is with replaced false. replaced is also false when no
        /// complete escape is found; it is set true whenever the rebuild runs.
        /// </summary>
        public static string ReplaceJavaScriptEscapes(string value, out bool replaced)
        {
            if (String.IsNullOrEmpty(value))
            {
                replaced = false;
                return value;
            }

            // LengthInTextElements counts text elements, so it differs from Length when the string
            // holds surrogate pairs or combining sequences. Only then is the string normalized
            // (form C by default), so the returned string can differ from the input even when
            // replaced comes back false.
            StringInfo si = new StringInfo(value);
            int lm1 = si.LengthInTextElements;
            int lm2 = value.Length;
            if (lm1 != lm2)
            {
                value = value.Normalize();
            }
            
            // The quick scan avoids building a new string in the common case with no escape. It
            // also yields the backslash index where rewriting must begin, so the text before it is
            // copied without parsing.
            int escapeBeginIndex = IndexOfMaybeEscape(value);
            if (escapeBeginIndex == -1)
            {
                replaced = false;
                return value;
            }
            replaced = true;

            return ReplaceEncodedCharacters(value, escapeBeginIndex);
        }

        /// <summary>
        /// Get the index of some possible position of a *valid* JS escape that could
        /// simply exist in the string.
        /// </summary>
        private static int IndexOfMaybeEscape(string value)
        {
            // Returns the index of the backslash that starts the first complete recognised escape,
            // or -1. For example, in "ab\x62" index 2 moves the machine to SlashFound, 'x' to
            // XFound, '6' to HexSixFound, and '2' passes IsHexCharUpTo6, so 2 is returned.
            if (String.IsNullOrEmpty(value))
            {
                return -1;
            }

            // Reset at every backslash seen in the None state, so the index returned belongs to
            // the sequence that has just completed.
            int escapeStartIndex = -1;
            JSEscapeParseState state = JSEscapeParseState.None;
            for (int i = 0; i < value.Length; i++)
            {
                var ch = value[i];
                switch (state)
                {
                    case JSEscapeParseState.None:
                        if (ch == '\\')
                        {
                            escapeStartIndex = i;
                            state = JSEscapeParseState.SlashFound;
                        }
                        continue;

                    // Only 'u' and 'x' can follow the backslash; any other character ends the
                    // candidate sequence.
                    case JSEscapeParseState.SlashFound:
                        switch (ch)
                        {
                            case 'u':
                                state = JSEscapeParseState.UFound;
                                continue;

                            case 'x':
                                state = JSEscapeParseState.XFound;
                                continue;

                            default:
                                state = JSEscapeParseState.None;
                                continue;
                        }

                    case JSEscapeParseState.UFound:
                        switch (ch)
                        {
                            case '0':
                                state = JSEscapeParseState.LongFirstZero;
                                continue;

                            case '{':
                                state = JSEscapeParseState.OpenCurly;
                                continue;

                            default:
                                state = JSEscapeParseState.None;
                                continue;
                        }

                    case JSEscapeParseState.LongFirstZero:
                        if (ch == '0')
                        {
                            state = JSEscapeParseState.LongSecondZero;
                            continue;
                        }
                        state = JSEscapeParseState.None;
                        continue;

                    // The two required zeros are consumed; the next character must be 6 or 7 to
                    // stay in the letter range.
                    case JSEscapeParseState.LongSecondZero:
                        switch (ch)
                        {
                            case '6':
                                state = JSEscapeParseState.LongSixFound;
                                continue;

                            case '7':
                                state = JSEscapeParseState.LongSevenFound;
                                continue;

                            default:
                                state = JSEscapeParseState.None;
                                continue;
                        }

                    case JSEscapeParseState.OpenCurly:
                        switch (ch)
                        {
                            case '6':
                                state = JSEscapeParseState.UnicodeSixFound;
                                continue;

                            case '7':
                                state = JSEscapeParseState.UnicodeSevenFound;
                                continue;

                            default:
                                state = JSEscapeParseState.None;
                                continue;
                        }

                    case JSEscapeParseState.UnicodeSixFound:
                        if (IsHexCharUpTo6(ch))
                        {
                            state = JSEscapeParseState.UnicodeBothDigits;
                            continue;
                        }
                        state = JSEscapeParseState.None;
                        continue;

                    case JSEscapeParseState.UnicodeSevenFound:
                        if (IsHexCharUpTo7(ch))
                        {
                            state = JSEscapeParseState.UnicodeBothDigits;
                            continue;
                        }
                        state = JSEscapeParseState.None;
                        continue;

                    case JSEscapeParseState.UnicodeBothDigits:
                        if (ch == '}')
                        {
                            return escapeStartIndex;
                        }

                        state = JSEscapeParseState.None;
                        continue;

                    case JSEscapeParseState.LongSixFound:
                        if (IsHexCharUpTo6(ch))
                        {
                            return escapeStartIndex;
                        }

                        state = JSEscapeParseState.None;
                        continue;

                    case JSEscapeParseState.LongSevenFound:
                        if (IsHexCharUpTo7(ch))
                        {
                            return escapeStartIndex;
                        }

                        continue;

                    // The \x form takes exactly two digits with no terminator, so a valid second
                    // digit completes it at once.
                    case JSEscapeParseState.XFound:
                        switch (ch)
                        {
                            case '6':
                                state = JSEscapeParseState.HexSixFound;
                                continue;

                            case '7':
                                state = JSEscapeParseState.HexSevenFound;
                                continue;

                            default:
                                state = JSEscapeParseState.None;
                                continue;
                        }

                    case JSEscapeParseState.HexSixFound:
                        if (IsHexCharUpTo6(ch))
                        {
                            return escapeStartIndex;
                        }

                        state = JSEscapeParseState.None;
                        continue;

                    case JSEscapeParseState.HexSevenFound:
                        if (IsHexCharUpTo7(ch))
                        {
                            return escapeStartIndex;
                        }
                        continue;

                    default:
                        continue;
                }
            }

            return -1;
        }

        /// <summary>
        /// Accepts '1' to '9', 'A' to 'F' and 'a' to 'f'. '@' and '`' are the characters just
        /// before 'A' and 'a', and '0' fails the strict &gt; test. It checks the digit that follows
        /// a 6.
        /// </summary>
        private static bool IsHexCharUpTo6(char ch)
        {
            if ((ch > '0' && ch <= '9') || (ch > '@' && ch < 'G') || (ch > '`' && ch < 'g'))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks the digit after a 7: '0' to '9' plus 'a' or 'A', the same keys
        /// GetJavaScriptEscapedUnicodeText maps in its '7' branch.
        /// </summary>
        private static bool IsHexCharUpTo7(char ch)
        {
            if ((ch >= '0' && ch <= '9') || ch == 'a' || ch == 'A')
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Replace valid javascript escape sequences with their corresponding character equivalents
        /// </summary>
        private static string ReplaceEncodedCharacters(string value, int startIndex)
        {
            if (String.IsNullOrEmpty(value))
            {
                return value;
            }

            // Lets the method accept the -1 that IndexOfMaybeEscape returns for no match, or an
            // out-of-range start; the string is then returned unchanged.
            if (startIndex == -1 || startIndex >= value.Length)
            {
                return value;
            }

            // Each decoded escape replaces at least four characters with one, so Length - 4 is a
            // capacity estimate. A located escape is itself at least four characters long, so the
            // value is not negative when called from ReplaceJavaScriptEscapes.
            StringBuilder rd = new StringBuilder(value.Length - 4);
            // Everything before the first located escape is copied verbatim, because the quick
            // scan found no complete escape there.
            for (int i = 0; i < startIndex; i++)
            {
                rd.Append(value[i]);
            }

            // Records the backslash of the sequence in progress so that a broken sequence can be
            // copied back from it.
            int beginSlash = -1;

            // we know that if there's two unicode digits, they're the only ones that are actually required
            char digitOne = '1', digitTwo = '1';
            JSEscapeParseState state = JSEscapeParseState.None;

            // Worked example: for "a\x62c" the prefix "a" is copied. Then '\\', 'x' and '6' move
            // through SlashFound, XFound and HexSixFound without output, '2' appends 'b' from the
            // lookup, and 'c' is copied, giving "abc".
            for (int i = startIndex; i < value.Length; i++)
            {
                char current = value[i];
                switch (state)
                {
                    // Only a backslash is held back; every other character is copied at once.
                    case JSEscapeParseState.None:
                        if (current == '\\')
                        {
                            beginSlash = i;
                            state = JSEscapeParseState.SlashFound;
                        }
                        else
                        {
                            rd.Append(current);
                        }
                        break;

                    case JSEscapeParseState.SlashFound:
                        switch (current)
                        {
                            case 'u':
                                state = JSEscapeParseState.UFound;
                                break;

                            case 'x':
                                state = JSEscapeParseState.XFound;
                                break;

                            // A broken sequence such as \q is copied back from beginSlash through
                            // the current character, and the state returns to None. The character
                            // that broke the sequence is therefore emitted as plain text, even
                            // when it is itself a backslash.
                            default:
                                state = JSEscapeParseState.None;
                                BadEscape(value, rd, beginSlash, i);
                                break;
                        }
                        break;

                    case JSEscapeParseState.UFound:
                        switch (current)
                        {
                            case '0':
                                state = JSEscapeParseState.LongFirstZero;
                                break;

                            case '{':
                                state = JSEscapeParseState.OpenCurly;
                                break;

                            default:
                                state = JSEscapeParseState.None;
                                BadEscape(value, rd, beginSlash, i);
                                break;
                        }
                        break;

                    case JSEscapeParseState.LongFirstZero:
                        if (current == '0')
                        {
                            state = JSEscapeParseState.LongSecondZero;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                            BadEscape(value, rd, beginSlash, i);
                        }
                        break;

                    case JSEscapeParseState.LongSecondZero:
                        switch (current)
                        {
                            case '6':
                                state = JSEscapeParseState.LongSixFound;
                                break;

                            case '7':
                                state = JSEscapeParseState.LongSevenFound;
                                break;

                            default:
                                state = JSEscapeParseState.None;
                                BadEscape(value, rd, beginSlash, i);
                                break;
                        }
                        break;

                    case JSEscapeParseState.OpenCurly:
                        switch (current)
                        {
                            case '6':
                                state = JSEscapeParseState.UnicodeSixFound;
                                break;

                            case '7':
                                state = JSEscapeParseState.UnicodeSevenFound;
                                break;

                            default:
                                state = JSEscapeParseState.None;
                                BadEscape(value, rd, beginSlash, i);
                                break;
                        }
                        break;

                    case JSEscapeParseState.UnicodeSixFound:
                        // The digits are stored because the braced form decodes only once the
                        // closing brace arrives in UnicodeBothDigits.
                        if (IsHexCharUpTo6(current))
                        {
                            digitOne = '6';
                            digitTwo = current;
                            state = JSEscapeParseState.UnicodeBothDigits;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                            BadEscape(value, rd, beginSlash, i);
                        }
                        break;

                    case JSEscapeParseState.UnicodeSevenFound:
                        if (IsHexCharUpTo7(current))
                        {
                            digitOne = '7';
                            digitTwo = current;
                            state = JSEscapeParseState.UnicodeBothDigits;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                            BadEscape(value, rd, beginSlash, i);
                        }
                        break;

                    case JSEscapeParseState.UnicodeBothDigits:
                        if (current == '}')
                        {
                            rd.Append(GetJavaScriptEscapedUnicodeText(digitOne, digitTwo));
                        }
                        else
                        {
                            BadEscape(value, rd, beginSlash, i);
                        }
                        state = JSEscapeParseState.None;
                        break;

                    case JSEscapeParseState.LongSixFound:
                        if (IsHexCharUpTo6(current))
                        {
                            rd.Append(GetJavaScriptEscapedUnicodeText('6', current));
                        }
                        else
                        {
                            BadEscape(value, rd, beginSlash, i);
                        }
                        state = JSEscapeParseState.None;
                        break;

                    case JSEscapeParseState.LongSevenFound:
                        if (IsHexCharUpTo7(current))
                        {
                            // we definitely have both digits
                            rd.Append(GetJavaScriptEscapedUnicodeText('7', current));
                        }
                        else
                        {
                            BadEscape(value, rd, beginSlash, i);
                        }
                        state = JSEscapeParseState.None;
                        break;

                    case JSEscapeParseState.XFound:
                        switch (current)
                        {
                            case '6':
                                state = JSEscapeParseState.HexSixFound;
                                break;

                            case '7':
                                state = JSEscapeParseState.HexSevenFound;
                                break;

                            default:
                                state = JSEscapeParseState.None;
                                BadEscape(value, rd, beginSlash, i);
                                break;
                        }
                        break;

                    case JSEscapeParseState.HexSixFound:
                        if (IsHexCharUpTo6(current))
                        {
                            rd.Append(GetJavaScriptEscapedUnicodeText('6', current));
                        }
                        else
                        {
                            BadEscape(value, rd, beginSlash, i);
                        }
                        state = JSEscapeParseState.None;
                        break;

                    case JSEscapeParseState.HexSevenFound:
                        if (IsHexCharUpTo7(current))
                        {
                            // we definitely have both digits
                            rd.Append(GetJavaScriptEscapedUnicodeText('7', current));
                        }
                        else
                        {
                            BadEscape(value, rd, beginSlash, i);
                        }
                        state = JSEscapeParseState.None;
                        break;
                }
            }

            // An escape cut off by the end of the string, such as a trailing \x6, is copied back
            // from beginSlash through the last character so that no input is dropped.
            if (state != JSEscapeParseState.None)
            {
                BadEscape(value, rd, beginSlash, value.Length - 1);
            }
            return rd.ToString();
        }

        /// <summary>
        /// Back builder up to current string size
        /// </summary>
        private static void BadEscape(string value, StringBuilder builder, int start, int end)
        {
            // Appends value[start] through value[end] inclusive. Callers pass the current index as
            // end, so start must not exceed end and end must lie within the string.
            for (int i = start; i < end; i++)
            {
                builder.Append(value[i]);
            }
            builder.Append(value[end]);
        }

        /// <summary>
        /// Get the corresponding replacement character 
        /// </summary>
        private static char GetJavaScriptEscapedUnicodeText(char first, char second)
        {
            // Maps the two hex digits to the letter with that code. The '6' branch covers 1 to F,
            // giving 'a' to 'o', and the '7' branch covers 0 to A, giving 'p' to 'z'. Letter
            // digits match in either case, and any other pair gives '\0'.
            switch (first)
            {
                case '6':
                    switch (second)
                    {
                        case '1':
                            return 'a';

                        case '2':
                            return 'b';

                        case '3':
                            return 'c';

                        case '4':
                            return 'd';

                        case '5':
                            return 'e';

                        case '6':
                            return 'f';

                        case '7':
                            return 'g';

                        case '8':
                            return 'h';

                        case '9':
                            return 'i';

                        case 'A':
                        case 'a':
                            return 'j';

                        case 'B':
                        case 'b':
                            return 'k';

                        case 'C':
                        case 'c':
                            return 'l';

                        case 'D':
                        case 'd':
                            return 'm';

                        case 'E':
                        case 'e':
                            return 'n';

                        case 'F':
                        case 'f':
                            return 'o';

                        default:
                            return '\0';
                    }

                case '7':
                    switch (second)
                    {
                        case '0':
                            return 'p';

                        case '1':
                            return 'q';

                        case '2':
                            return 'r';

                        case '3':
                            return 's';

                        case '4':
                            return 't';

                        case '5':
                            return 'u';

                        case '6':
                            return 'v';

                        case '7':
                            return 'w';

                        case '8':
                            return 'x';

                        case '9':
                            return 'y';

                        case 'A':
                        case 'a':
                            return 'z';

                        default:
                            return '\0';
                    }

                default:
                    return '\0';
            }
        }
    }
}
