using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LanlaTra.Protect.Rules.Xss
{
    public static class JavaScriptEscapeUtil
    {
        /// <summary>
        /// Returns the decoded string, and sets replaced to true only when at least one complete
        /// letter escape was found. The returned string can differ from the input even when
        /// replaced is false, because normalization happens before the search.
        /// </summary>
        public static string ReplaceJavaScriptEscapes(string value, out bool replaced)
        {
            // Null or empty input is returned unchanged, with replaced set to false.
            if (string.IsNullOrEmpty(value))
            {
                replaced = false;
                return value;
            }

            // The text element count differs from the char count when the string holds surrogate
            // pairs or combining sequences. Only then is the string normalized, with
            // string.Normalize's default form C, which composes combining sequences where it can.
            StringInfo tempStringInfo = new StringInfo(value);
            if (tempStringInfo.LengthInTextElements != value.Length)
            {
                value = value.Normalize();
            }
            // The cheap scan runs first, so a string without a letter escape is returned without
            // allocating a StringBuilder.
            int index = FindFirstJavaScriptEscape(value);
            if (index == -1)
            {
                replaced = false;
                return value;
            }
            replaced = true;
            return ReplaceJavaScriptAlphaEscapes(value, index);
        }

        /// <summary>
        /// Returns the index of the backslash that opens the first complete letter escape, or -1 if
        /// there is none. index is overwritten at every backslash seen in the None state, so it
        /// always points at the escape being tried. When a character breaks a partial escape, the
        /// machine drops back to None without re-examining that character. For example, in two
        /// backslashes followed by x61, the second backslash only cancels the first, and the x61
        /// after it is never matched.
        /// </summary>
        private static int FindFirstJavaScriptEscape(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return -1;
            }

            int index = -1;
            JSEscapeParseState state = JSEscapeParseState.None;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];

                switch (state)
                {
                    case JSEscapeParseState.None:
                        if (c == '\\')
                        {
                            index = i;
                            state = JSEscapeParseState.SlashFound;
                        }
                        break;

                    // After a backslash, only u or x can continue an escape; any other character,
                    // including another backslash, ends the attempt.
                    case JSEscapeParseState.SlashFound:
                        switch (c)
                        {
                            case 'u':
                                state = JSEscapeParseState.UFound;
                                break;
                            case 'x':
                                state = JSEscapeParseState.XFound;
                                break;
                            default:
                                state = JSEscapeParseState.None;
                                break;
                        }
                        break;

                    case JSEscapeParseState.UFound:
                        switch (c)
                        {
                            case '0':
                                state = JSEscapeParseState.LongFirstZero;
                                break;
                            case '{':
                                state = JSEscapeParseState.OpenCurly;
                                break;
                            default:
                                state = JSEscapeParseState.None;
                                break;
                        }
                        break;

                    case JSEscapeParseState.LongFirstZero:
                        if (c == '0')
                        {
                            state = JSEscapeParseState.LongSecondZero;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                        }
                        break;

                    case JSEscapeParseState.LongSecondZero:
                        switch (c)
                        {
                            case '6':
                                state = JSEscapeParseState.LongSixFound;
                                break;
                            case '7':
                                state = JSEscapeParseState.LongSevenFound;
                                break;
                            default:
                                state = JSEscapeParseState.None;
                                break;
                        }
                        break;

                    case JSEscapeParseState.OpenCurly:
                        switch (c)
                        {
                            case '6':
                                state = JSEscapeParseState.UnicodeSixFound;
                                break;
                            case '7':
                                state = JSEscapeParseState.UnicodeSevenFound;
                                break;
                            default:
                                state = JSEscapeParseState.None;
                                break;
                        }
                        break;

                    case JSEscapeParseState.UnicodeSixFound:
                        if (IsCharacterValidForSix(c))
                        {
                            state = JSEscapeParseState.UnicodeBothDigits;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                        }
                        break;

                    case JSEscapeParseState.UnicodeSevenFound:
                        if (IsCharacterValidForSeven(c))
                        {
                            state = JSEscapeParseState.UnicodeBothDigits;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                        }
                        break;

                    case JSEscapeParseState.UnicodeBothDigits:
                        if (c == '}')
                        {
                            return index;
                        }
                        state = JSEscapeParseState.None;
                        break;

                    // Once the last digit is valid, the escape is complete and the position of its
                    // backslash is returned at once; nothing after it is examined.
                    case JSEscapeParseState.LongSixFound:
                        if (IsCharacterValidForSix(c))
                        {
                            return index;
                        }
                        state = JSEscapeParseState.None;
                        break;

                    case JSEscapeParseState.LongSevenFound:
                        if (IsCharacterValidForSeven(c))
                        {
                            return index;
                        }
                        state = JSEscapeParseState.None;
                        break;

                    // The \x form takes exactly two hex digits, the first being 6 or 7, so \x61
                    // matches and \x41 does not.
                    case JSEscapeParseState.XFound:
                        switch (c)
                        {
                            case '6':
                                state = JSEscapeParseState.HexSixFound;
                                break;
                            case '7':
                                state = JSEscapeParseState.HexSevenFound;
                                break;
                            default:
                                state = JSEscapeParseState.None;
                                break;
                        }
                        break;

                    case JSEscapeParseState.HexSixFound:
                        if (IsCharacterValidForSix(c))
                        {
                            return index;
                        }
                        state = JSEscapeParseState.None;
                        break;

                    case JSEscapeParseState.HexSevenFound:
                        if (IsCharacterValidForSeven(c))
                        {
                            return index;
                        }
                        state = JSEscapeParseState.None;
                        break;
                }
            }
            return -1;
        }

        /// <summary>
        /// Accepts 1-9, A-F and a-f, which are the characters strictly between '0' and ':', '@' and
        /// 'G', and '`' and 'g'. 0 is excluded, so after a 6 the accepted range is 61 to 6F, the
        /// letters a to o, and \x60 is never decoded.
        /// </summary>
        private static bool IsCharacterValidForSix(char c)
        {
            if ((c > '0' && c < ':') || (c > '@' && c < 'G') || (c > '`' && c < 'g'))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Accepts 0-9 and a or A only. After a 7 the accepted range is therefore 70 to 7A, the
        /// letters p to z; 7B and above are left encoded.
        /// </summary>
        private static bool IsCharacterValidForSeven(char c)
        {
            if ((c >= '0' && c < ':') || c == 'a' || c == 'A')
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies value up to startIndex unchanged, then runs the same state machine from there.
        /// Plain characters are appended as they come and each complete escape is replaced by its
        /// letter. A partial escape that breaks is replayed raw, from its backslash through the
        /// breaking character. For example, with startIndex 1, the input x\x61\q becomes xa\q: the
        /// \x61 decodes to a, and \q is copied back unchanged.
        /// </summary>
        private static string ReplaceJavaScriptAlphaEscapes(string value, int startIndex)
        {
            if (String.IsNullOrEmpty(value))
            {
                return value;
            }

            // This guard covers direct calls with -1 or an out-of-range start; from
            // ReplaceJavaScriptEscapes, startIndex is always a position that was found.
            if (startIndex == -1 || startIndex >= value.Length)
            {
                return value;
            }

            // When called from ReplaceJavaScriptEscapes, value holds a complete escape, and \x6
            // plus a digit is the shortest one. So the length is at least four and this capacity
            // is never negative; it is only the starting size.
            StringBuilder sb = new StringBuilder(value.Length - 4);

            for (int i = 0; i < startIndex; i++)
            {
                sb.Append(value[i]);
            }

            // index holds the backslash position of the escape in progress, so a failed escape can
            // be replayed from there.
            int index = -1;
            char firstDigit = '1';
            char secondDigit = '1';

            JSEscapeParseState state = JSEscapeParseState.None;
            for (int i = startIndex; i < value.Length; i++)
            {
                char c = value[i];

                switch (state)
                {
                    case JSEscapeParseState.None:
                        if (c == '\\')
                        {
                            index = i;
                            state = JSEscapeParseState.SlashFound;
                        }
                        else
                            sb.Append(c);
                        break;

                    case JSEscapeParseState.SlashFound:
                        switch (c)
                        {
                            case 'u':
                                state = JSEscapeParseState.UFound;
                                break;
                            case 'x':
                                state = JSEscapeParseState.XFound;
                                break;
                            default:
                                state = JSEscapeParseState.None;
                                // The backslash, any u or x already consumed, and the breaking
                                // character are all appended raw. The breaking character is not
                                // rescanned, which matches how FindFirstJavaScriptEscape treats
                                // it.
                                AppendMissingCharactersDueToInvalidEscape(value, sb, index, i);
                                break;
                        }
                        break;

                    case JSEscapeParseState.UFound:
                        switch (c)
                        {
                            case '0':
                                state = JSEscapeParseState.LongFirstZero;
                                break;
                            case '{':
                                state = JSEscapeParseState.OpenCurly;
                                break;
                            default:
                                state = JSEscapeParseState.None;
                                AppendMissingCharactersDueToInvalidEscape(value, sb, index, i);
                                break;
                        }
                        break;

                    case JSEscapeParseState.LongFirstZero:
                        if (c == '0')
                        {
                            state = JSEscapeParseState.LongSecondZero;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                            AppendMissingCharactersDueToInvalidEscape(value, sb, index, i);
                        }
                        break;

                    case JSEscapeParseState.LongSecondZero:
                        switch (c)
                        {
                            case '6':
                                state = JSEscapeParseState.LongSixFound;
                                break;
                            case '7':
                                state = JSEscapeParseState.LongSevenFound;
                                break;
                            default:
                                state = JSEscapeParseState.None;
                                AppendMissingCharactersDueToInvalidEscape(value, sb, index, i);
                                break;
                        }
                        break;

                    case JSEscapeParseState.OpenCurly:
                        switch (c)
                        {
                            case '6':
                                state = JSEscapeParseState.UnicodeSixFound;
                                break;
                            case '7':
                                state = JSEscapeParseState.UnicodeSevenFound;
                                break;
                            default:
                                state = JSEscapeParseState.None;
                                AppendMissingCharactersDueToInvalidEscape(value, sb, index, i);
                                break;
                        }
                        break;

                    case JSEscapeParseState.UnicodeSixFound:
                        if (IsCharacterValidForSix(c))
                        {
                            firstDigit = '6';
                            secondDigit = c;
                            state = JSEscapeParseState.UnicodeBothDigits;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                            AppendMissingCharactersDueToInvalidEscape(value, sb, index, i);
                        }
                        break;

                    case JSEscapeParseState.UnicodeSevenFound:
                        if (IsCharacterValidForSeven(c))
                        {
                            firstDigit = '7';
                            secondDigit = c;
                            state = JSEscapeParseState.UnicodeBothDigits;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                            AppendMissingCharactersDueToInvalidEscape(value, sb, index, i);
                        }
                        break;

                    case JSEscapeParseState.UnicodeBothDigits:
                        //We will have already tested the validity of the first or second digit.
                        if (c == '}')
                        {
                            sb.Append(GetCharForDigits(firstDigit, secondDigit));
                        }
                        else
                        {
                            AppendMissingCharactersDueToInvalidEscape(value, sb, index, i);
                        }
                        state = JSEscapeParseState.None;
                        break;

                    case JSEscapeParseState.LongSixFound:
                        if (IsCharacterValidForSix(c))
                        {
                            sb.Append(GetCharForDigits('6', c));
                        }
                        else
                        {
                            AppendMissingCharactersDueToInvalidEscape(value, sb, index, i);
                        }
                        state = JSEscapeParseState.None;
                        break;

                    case JSEscapeParseState.LongSevenFound:
                        if (IsCharacterValidForSeven(c))
                        {
                            sb.Append(GetCharForDigits('7', c));
                        }
                        else
                        {
                            AppendMissingCharactersDueToInvalidEscape(value, sb, index, i);
                        }
                        state = JSEscapeParseState.None;
                        break;

                    case JSEscapeParseState.XFound:
                        switch (c)
                        {
                            case '6':
                                state = JSEscapeParseState.HexSixFound;
                                break;
                            case '7':
                                state = JSEscapeParseState.HexSevenFound;
                                break;
                            default:
                                state = JSEscapeParseState.None;
                                AppendMissingCharactersDueToInvalidEscape(value, sb, index, i);
                                break;
                        }
                        break;

                    // For example, \x7a appends 'z'; a failing second digit such as the G in \x6G
                    // is copied back as \x6G.
                    case JSEscapeParseState.HexSixFound:
                        if (IsCharacterValidForSix(c))
                        {
                            sb.Append(GetCharForDigits('6', c));
                        }
                        else
                        {
                            AppendMissingCharactersDueToInvalidEscape(value, sb, index, i);
                        }
                        state = JSEscapeParseState.None;
                        break;

                    case JSEscapeParseState.HexSevenFound:
                        if (IsCharacterValidForSeven(c))
                        {
                            sb.Append(GetCharForDigits('7', c));
                        }
                        else
                        {
                            AppendMissingCharactersDueToInvalidEscape(value, sb, index, i);
                        }
                        state = JSEscapeParseState.None;
                        break;
                }
            }

            // A string that ends inside a partial escape leaves the state not None, so the raw
            // tail from its backslash is appended. For example, \x61\x6 becomes a\x6 rather than
            // losing its last three characters.
            if (state != JSEscapeParseState.None)
            {
                AppendMissingCharactersDueToInvalidEscape(value, sb, index, value.Length - 1);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Appends value[index] through value[i] inclusive: the escape characters consumed so far,
        /// then the current one. With index 4 and i 6, it appends three characters.
        /// </summary>
        private static void AppendMissingCharactersDueToInvalidEscape(string value, StringBuilder sb, int index, int i)
        {
            for (int j = index; j < i; j++)
            {
                sb.Append(value[j]);
            }
            sb.Append(value[i]);
        }

        /// <summary>
        /// Maps the two hex digits of a code point from 0x61 to 0x7A to the matching letter, so '6'
        /// and '1' give 'a', and '7' and 'A' give 'z'. Hex letters are accepted in either case.
        /// Pairs that are not in the table give '\0'.
        /// </summary>
        private static char GetCharForDigits(char firstDigit, char secondDigit)
        {
            if (firstDigit == '6')
            {
                switch (secondDigit)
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
                        return 'j';
                    case 'B':
                        return 'k';
                    case 'C':
                        return 'l';
                    case 'D':
                        return 'm';
                    case 'E':
                        return 'n';
                    case 'F':
                        return 'o';
                    case 'a':
                        return 'j';
                    case 'b':
                        return 'k';
                    case 'c':
                        return 'l';
                    case 'd':
                        return 'm';
                    case 'e':
                        return 'n';
                    case 'f':
                        return 'o';
                }
            }
            else
            {
                switch (secondDigit)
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
                        return 'z';
                    case 'a':
                        return 'z';
                }
            }

            return '\0';
        }
    }

    public enum JSEscapeParseState
    {
        None = 0,
        SlashFound = 1,
        UFound = 2,
        OpenCurly = 3,
        UnicodeSixFound = 4,
        UnicodeSevenFound = 5,
        UnicodeBothDigits = 6,
        XFound = 7,
        HexSixFound = 8,
        HexSevenFound = 9,
        LongFirstZero = 10,
        LongSecondZero = 11,
        LongSixFound = 12,
        LongSevenFound = 13
    }
}
