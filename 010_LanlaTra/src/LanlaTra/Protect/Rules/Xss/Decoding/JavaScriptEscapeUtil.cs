using System;
using System.Text;

namespace LanlaTra.Protect.Rules.Xss.Decoding
{
    /// <summary>
    /// Replacement util for Javascript escapes.
    /// </summary>
    public static class JavaScriptEscapeUtil
    {
        /// <summary>
        /// Returns null or empty input unchanged with replaced false, and a possibly normalized
        /// copy with replaced false when no escape completes; replaced is true only when a complete
        /// escape exists, e.g. "\x61b" becomes "ab".
        /// </summary>
        public static string ReplaceJavaScriptEscapes(string value, out bool replaced)
        {
            if (string.IsNullOrEmpty(value))
            {
                replaced = false;
                return value;
            }

            var strInfo = new System.Globalization.StringInfo(value);
            var strInfoLength = strInfo.LengthInTextElements;
            var valLength = value.Length;
            // A mismatch means the string holds surrogate pairs or combining sequences, so it is
            // composed with the default Form C before scanning; this can change the returned value
            // even when replaced ends up false.
            if (strInfoLength != valLength)
            {
                value = value.Normalize();
            }

            // -1 means no complete escape; otherwise the index is the backslash where decoding
            // starts, which lets the rewrite copy everything before it verbatim.
            var firstFoundEscape = FindFirstJavaScriptEscape(value);
            switch (firstFoundEscape)
            {
                case -1:
                    replaced = false;
                    return value;
                default:
                    replaced = true;
                    return ReplaceJavaScriptAlphaEscapes(value, firstFoundEscape);
            }
        }

        /// <summary>
        /// Runs the escape state machine without building output and returns the index of the
        /// backslash that opened the first fully matched escape, or -1. A failing character drops
        /// the state back to None and is not reconsidered, so in "\x\x61" the second backslash only
        /// ends the first attempt and the result is -1.
        /// </summary>
        private static int FindFirstJavaScriptEscape(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return -1;
            }

            // Overwritten at each backslash seen in state None, so it points at the start of the
            // attempt currently being tracked.
            var firstFoundIndex = -1;
            var state = JSEscapeParseState.None;
            var deterIndex = 0;
            char deterChar;

            while (deterIndex < value.Length)
            {
                deterChar = value[deterIndex];

                switch (state)
                {
                    case JSEscapeParseState.None:
                        if (deterChar == '\\')
                        {
                            firstFoundIndex = deterIndex;
                            state = JSEscapeParseState.SlashFound;
                        }

                        break;
                    case JSEscapeParseState.SlashFound:
                        switch (deterChar)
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
                        switch (deterChar)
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
                        if (deterChar == '0')
                        {
                            state = JSEscapeParseState.LongSecondZero;
                            break;
                        }

                        state = JSEscapeParseState.None;
                        break;
                    case JSEscapeParseState.LongSecondZero:
                        switch (deterChar)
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
                        switch (deterChar)
                        {
                            case '0':
                                state = JSEscapeParseState.OpenCurlyLeadingZero;
                                break;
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
                    case JSEscapeParseState.OpenCurlyLeadingZero:
                        switch (deterChar)
                        {
                            case '0':
                                state = JSEscapeParseState.OpenCurlyLeadingZero;
                                break;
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
                        if (IsCharacterValidForSix(deterChar))
                        {
                            state = JSEscapeParseState.UnicodeBothDigits;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                        }

                        break;
                    case JSEscapeParseState.UnicodeSevenFound:
                        if (IsCharacterValidForSeven(deterChar))
                        {
                            state = JSEscapeParseState.UnicodeBothDigits;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                        }

                        break;
                    case JSEscapeParseState.UnicodeBothDigits:
                        if (deterChar == '}')
                        {
                            return firstFoundIndex;
                        }

                        state = JSEscapeParseState.None;
                        break;
                    // The fixed and \x forms end as soon as the second digit is accepted,
                    // returning the index saved at the backslash.
                    case JSEscapeParseState.LongSixFound:
                        if (IsCharacterValidForSix(deterChar))
                        {
                            return firstFoundIndex;
                        }

                        state = JSEscapeParseState.None;
                        break;
                    case JSEscapeParseState.LongSevenFound:
                        if (IsCharacterValidForSeven(deterChar))
                        {
                            return firstFoundIndex;
                        }

                        state = JSEscapeParseState.None;
                        break;
                    // \x takes exactly two digits with no leading zero, so \x061 fails at the '0'.
                    case JSEscapeParseState.XFound:
                        switch (deterChar)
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
                        if (IsCharacterValidForSix(deterChar))
                        {
                            return firstFoundIndex;
                        }

                        state = JSEscapeParseState.None;
                        break;
                    case JSEscapeParseState.HexSevenFound:
                        if (IsCharacterValidForSeven(deterChar))
                        {
                            return firstFoundIndex;
                        }

                        state = JSEscapeParseState.None;
                        break;
                }

                // Every state consumes exactly one character, so the scan is a single linear pass.
                deterIndex++;
            }

            return -1;
        }
        
        /// <summary>
        /// Accepts the low nibble for 0x61–0x6F; '0' is excluded, so 0x60, the backtick, is never
        /// decoded.
        /// </summary>
        private static bool IsCharacterValidForSix(char c)
        {
            switch (c)
            {
                case '1':
                case '2':
                case '3':
                case '4':
                case '5':
                case '6':
                case '7':
                case '8':
                case '9':
                case 'a':
                case 'b':
                case 'c':
                case 'd':
                case 'e':
                case 'f':
                case 'A':
                case 'B':
                case 'C':
                case 'D':
                case 'E':
                case 'F': return true;
                default: return false;
            }
        }

        /// <summary>
        /// Accepts the low nibble for 0x70–0x7A, 'p' through 'z'; 7b and above are rejected.
        /// </summary>
        private static bool IsCharacterValidForSeven(char c)
        {
            switch (c)
            {
                case '0':
                case '1':
                case '2':
                case '3':
                case '4':
                case '5':
                case '6':
                case '7':
                case '8':
                case '9':
                case 'a':
                case 'A': return true;
                default: return false;
            }
        }

        private static string ReplaceJavaScriptAlphaEscapes(string value, int startIndex)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Guards direct calls; from ReplaceJavaScriptEscapes the index always lies inside the
            // string.
            if (startIndex == -1 || startIndex >= value.Length)
            {
                return value;
            }

            // Only an initial capacity; a decoded escape such as \x61 shrinks four characters to
            // one, and the builder grows as needed.
            var sb = new StringBuilder(value.Length - 4);
            // The prefix before the first complete escape is copied unchanged.
            for (var i = 0; i < startIndex; i++)
            {
                sb.Append(value[i]);
            }

            // Records the backslash of the current attempt so a failed or unfinished attempt can
            // be replayed from there; it is set whenever state leaves None.
            var beginningOfAttemptedEsc = -1;
            // Hold the two digits of a braced escape until its closing '}' arrives; the fixed and
            // \x forms decode at once and do not use them.
            char firstDigit = '1', secondDigit = '1';
            var state = JSEscapeParseState.None;
            for (var j = startIndex; j < value.Length; j++)
            {
                var current = value[j];
                switch (state)
                {
                    // Ordinary characters are emitted at once, while a backslash is held back
                    // until the attempt it starts succeeds or fails.
                    case JSEscapeParseState.None:
                        if (current == '\\')
                        {
                            beginningOfAttemptedEsc = j;
                            state = JSEscapeParseState.SlashFound;
                        }
                        else
                        {
                            sb.Append(current);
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
                            default:
                                state = JSEscapeParseState.None;
                                // On failure the text from the backslash through the current
                                // character is written out literally, so "\q" stays "\q".
                                AppendMissingCharactersDueToInvalidEscape(value, sb, beginningOfAttemptedEsc, j);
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
                                AppendMissingCharactersDueToInvalidEscape(value, sb, beginningOfAttemptedEsc, j);
                                break;
                        }

                        break;
                    case JSEscapeParseState.LongFirstZero:
                        if (current == '0')
                        {
                            state = JSEscapeParseState.LongSecondZero;
                            break;
                        }

                        state = JSEscapeParseState.None;
                        AppendMissingCharactersDueToInvalidEscape(value, sb, beginningOfAttemptedEsc, j);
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
                                AppendMissingCharactersDueToInvalidEscape(value, sb, beginningOfAttemptedEsc, j);
                                break;
                        }

                        break;
                    // Both curly states share one transition table, matching the separate cases in
                    // FindFirstJavaScriptEscape.
                    case JSEscapeParseState.OpenCurly:
                    case JSEscapeParseState.OpenCurlyLeadingZero:
                        switch (current)
                        {
                            case '0':
                                state = JSEscapeParseState.OpenCurlyLeadingZero;
                                break;
                            case '6':
                                state = JSEscapeParseState.UnicodeSixFound;
                                break;
                            case '7':
                                state = JSEscapeParseState.UnicodeSevenFound;
                                break;
                            default:
                                state = JSEscapeParseState.None;
                                AppendMissingCharactersDueToInvalidEscape(value, sb, beginningOfAttemptedEsc, j);
                                break;
                        }

                        break;
                    case JSEscapeParseState.UnicodeSixFound:
                        if (IsCharacterValidForSix(current))
                        {
                            firstDigit = '6';
                            secondDigit = current;
                            state = JSEscapeParseState.UnicodeBothDigits;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                            AppendMissingCharactersDueToInvalidEscape(value, sb, beginningOfAttemptedEsc, j);
                        }

                        break;
                    case JSEscapeParseState.UnicodeSevenFound:
                        if (IsCharacterValidForSeven(current))
                        {
                            firstDigit = '7';
                            secondDigit = current;
                            state = JSEscapeParseState.UnicodeBothDigits;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                            AppendMissingCharactersDueToInvalidEscape(value, sb, beginningOfAttemptedEsc, j);
                        }

                        break;
                    case JSEscapeParseState.UnicodeBothDigits:
                        if (current == '}')
                        {
                            sb.Append(GetCharForDigits(firstDigit, secondDigit));
                        }
                        else
                        {
                            AppendMissingCharactersDueToInvalidEscape(value, sb, beginningOfAttemptedEsc, j);
                        }

                        state = JSEscapeParseState.None;
                        break;
                    case JSEscapeParseState.LongSixFound:
                    case JSEscapeParseState.HexSixFound:
                        if (IsCharacterValidForSix(current))
                        {
                            sb.Append(GetCharForDigits('6', current));
                        }
                        else
                        {
                            AppendMissingCharactersDueToInvalidEscape(value, sb, beginningOfAttemptedEsc, j);
                        }

                        state = JSEscapeParseState.None;
                        break;
                    case JSEscapeParseState.LongSevenFound:
                    case JSEscapeParseState.HexSevenFound:
                        if (IsCharacterValidForSeven(current))
                        {
                            sb.Append(GetCharForDigits('7', current));
                        }
                        else
                        {
                            AppendMissingCharactersDueToInvalidEscape(value, sb, beginningOfAttemptedEsc, j);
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
                                AppendMissingCharactersDueToInvalidEscape(value, sb, beginningOfAttemptedEsc, j);
                                break;
                        }

                        break;
                }
            }

            // if we are at the end, and they haven't completed their sequence... rip, continue
            if (state != JSEscapeParseState.None)
            {
                AppendMissingCharactersDueToInvalidEscape(value, sb, beginningOfAttemptedEsc, value.Length - 1);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Appends value[index] through value[i] inclusive; callers pass the saved backslash
        /// position as index and the offending or final character's position as i.
        /// </summary>
        private static void AppendMissingCharactersDueToInvalidEscape(
            string value, StringBuilder sb, int index, int i)
        {
            for (var j = index; j < i; j++)
            {
                sb.Append(value[j]);
            }

            sb.Append(value[i]);
        }
        
        /// <summary>
        /// Maps a pair of hex digits to its ASCII lowercase letter: '6' with '1'–'f' gives 'a'–'o',
        /// and any other first digit is treated as '7', giving 'p'–'z' for '0'–'a'; hex letters
        /// match in either case.
        /// </summary>
        private static char GetCharForDigits(char firstDigit, char secondDigit)
        {
            switch (firstDigit)
            {
                case '6':
                    switch (secondDigit)
                    {
                        case '1': return 'a';
                        case '2': return 'b';
                        case '3': return 'c';
                        case '4': return 'd';
                        case '5': return 'e';
                        case '6': return 'f';
                        case '7': return 'g';
                        case '8': return 'h';
                        case '9': return 'i';
                        case 'a':
                        case 'A': return 'j';
                        case 'b':
                        case 'B': return 'k';
                        case 'c':
                        case 'C': return 'l';
                        case 'd':
                        case 'D': return 'm';
                        case 'e':
                        case 'E': return 'n';
                        case 'f':
                        case 'F': return 'o';
                        // Second digits outside the accepted range map to '\0'.
                        default: return '\0';
                    }

                default:
                    switch (secondDigit)
                    {
                        case '0': return 'p';
                        case '1': return 'q';
                        case '2': return 'r';
                        case '3': return 's';
                        case '4': return 't';
                        case '5': return 'u';
                        case '6': return 'v';
                        case '7': return 'w';
                        case '8': return 'x';
                        case '9': return 'y';
                        case 'a':
                        case 'A': return 'z';
                        default: return '\0';
                    }
            }
        }
    }
}
