namespace LanlaTra.Protect.Rules.Xss.Decoding
{
    using System;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// JavaScript escape utility.
    /// </summary>
    public static class JavaScriptEscapeUtil
    {
        /// <summary>
        /// Replaces the java script escapes.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="replaced">if set to <c>true</c> [replaced].</param>
        public static string ReplaceJavaScriptEscapes(string value, out bool replaced)
        {
            // Null or empty input is returned as it is, with replaced false and no normalization.
            if (string.IsNullOrEmpty(value))
            {
                replaced = false;
                return value;
            }

            // StringInfo counts a surrogate pair or a base character with combining marks as one
            // text element, so a count below the char length means such sequences are present.
            // Only then is the string normalized; String.Normalize with no argument uses Form C.
            var stringInfo = new StringInfo(value);
            var lengthInTextElements = stringInfo.LengthInTextElements;
            var originalLength = value.Length;

            if (lengthInTextElements != originalLength)
            {
                value = value.Normalize();
            }

            // The possibly normalized string is what gets scanned and returned, even when no
            // escape is found and replaced is false. The index is the backslash of the first
            // complete escape, so the rebuild can copy everything before it without parsing.
            var index = FindFirstJavaScriptEscape(value);

            if (index == -1)
            {
                replaced = false;
                return value;
            }

            // replaced only says that at least one decodable escape exists; invalid escape text
            // elsewhere in the value is still copied verbatim.
            replaced = true;

            return ReplaceJavaScriptAlphaEscapes(value, index);
        }

        /// <summary>
        /// Runs the escape state machine without building output and returns the index of the
        /// backslash that opens the first escape decoding to a–z, or -1. Each state either advances
        /// on an expected character or drops back to None. The character that breaks a sequence is
        /// consumed and is not rechecked as a new backslash. For the five characters backslash,
        /// backslash, x, 6, 1 the result is -1, because the second backslash only ends the first
        /// attempt.
        /// </summary>
        private static int FindFirstJavaScriptEscape(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return -1;
            }

            // index holds the latest backslash seen in the None state. It is returned only after a
            // whole escape matches, so an earlier failed attempt is never reported.
            var index = -1;
            var escape = JSEscapeParseState.None;
            var i = 0;
            for (; i < value.Length; i++)
            {
                var currentChar = value[i];

                // Only a backslash leaves None; every other character is passed over.
                if (escape == JSEscapeParseState.None)
                {
                    if (currentChar == '\\')
                    {
                        index = i;
                        escape = JSEscapeParseState.SlashFound;
                    }
                }
                else if (escape == JSEscapeParseState.SlashFound)
                {
                    switch (currentChar)
                    {
                        case 'u':
                            escape = JSEscapeParseState.UFound;
                            continue;
                        case 'x':
                            escape = JSEscapeParseState.XFound;
                            continue;
                        default:
                            escape = JSEscapeParseState.None;
                            break;
                    }
                }
                else if (escape == JSEscapeParseState.UFound)
                {
                    switch (currentChar)
                    {
                        case '0':
                            escape = JSEscapeParseState.LongFirstZero;
                            continue;
                        case '{':
                            escape = JSEscapeParseState.OpenCurly;
                            continue;
                        default:
                            escape = JSEscapeParseState.None;
                            break;
                    }
                }
                else if (escape == JSEscapeParseState.LongFirstZero)
                {
                    if (currentChar == '0')
                    {
                        escape = JSEscapeParseState.LongSecondZero;
                        continue;
                    }
                    else
                    {
                        escape = JSEscapeParseState.None;
                    }
                }
                else if (escape == JSEscapeParseState.LongSecondZero)
                {
                    // The first significant hex digit must be 6 or 7, because only codes 0x61–0x7A
                    // are decoded. Both cases end in a continue and differ only in the next state.
                    switch (currentChar)
                    {
                        case '6':
                            escape = JSEscapeParseState.LongSixFound;
                            continue;
                        case '7':
                            escape = JSEscapeParseState.LongSevenFound;
                            break;
                        default:
                            escape = JSEscapeParseState.None;
                            break;
                    }

                    continue;
                }
                else if (escape == JSEscapeParseState.OpenCurly)
                {
                    // Inside braces the first significant digit may come straight away, or after a
                    // run of zeros.
                    switch (currentChar)
                    {
                        case '0':
                            escape = JSEscapeParseState.OpenCurlyLeadingZero;
                            continue;
                        case '6':
                            escape = JSEscapeParseState.UnicodeSixFound;
                            continue;
                        case '7':
                            escape = JSEscapeParseState.UnicodeSevenFound;
                            continue;
                        default:
                            escape = JSEscapeParseState.None;
                            break;
                    }
                }
                else if (escape == JSEscapeParseState.OpenCurlyLeadingZero)
                {
                    switch (currentChar)
                    {
                        case '0':
                            escape = JSEscapeParseState.OpenCurlyLeadingZero;
                            continue;
                        case '6':
                            escape = JSEscapeParseState.UnicodeSixFound;
                            continue;
                        case '7':
                            escape = JSEscapeParseState.UnicodeSevenFound;
                            continue;
                        default:
                            // An unexpected character returns the scan to None.
                            escape = JSEscapeParseState.None;
                            break;
                    }
                }
                else if (escape == JSEscapeParseState.UnicodeSixFound)
                {
                    if (IsCharacterValidForSix(currentChar))
                    {
                        escape = JSEscapeParseState.UnicodeBothDigits;
                        continue;
                    }
                    else
                    {
                        escape = JSEscapeParseState.None;
                    }
                }
                else if (escape == JSEscapeParseState.UnicodeSevenFound)
                {
                    if (IsCharacterValidForSeven(currentChar))
                    {
                        escape = JSEscapeParseState.UnicodeBothDigits;
                        continue;
                    }
                    else
                    {
                        escape = JSEscapeParseState.None;
                    }
                }
                else if (escape == JSEscapeParseState.UnicodeBothDigits)
                {
                    if (currentChar == '}')
                    {
                        return index;
                    }

                    escape = JSEscapeParseState.None;
                }
                else if (escape == JSEscapeParseState.LongSixFound)
                {
                    // The four-digit form is complete after its last digit, so a valid digit here
                    // returns the saved index at once.
                    if (IsCharacterValidForSix(currentChar))
                    {
                        return index;
                    }

                    escape = JSEscapeParseState.None;
                }
                else if (escape == JSEscapeParseState.LongSevenFound)
                {
                    if (IsCharacterValidForSeven(currentChar))
                    {
                        return index;
                    }
                }
                else if (escape == JSEscapeParseState.XFound)
                {
                    // \x takes exactly two hex digits, and the first must be 6 or 7.
                    switch (currentChar)
                    {
                        case '6':
                            escape = JSEscapeParseState.HexSixFound;
                            continue;
                        case '7':
                            escape = JSEscapeParseState.HexSevenFound;
                            break;
                        default:
                            escape = JSEscapeParseState.None;
                            break;
                    }

                    continue;
                }
                else if (escape == JSEscapeParseState.HexSixFound)
                {
                    // A complete \x6H returns the saved backslash index; otherwise the scan
                    // resumes in None from the next character.
                    if (IsCharacterValidForSix(currentChar))
                    {
                        return index;
                    }

                    escape = JSEscapeParseState.None;
                    continue;
                }
                else if (escape == JSEscapeParseState.HexSevenFound)
                {
                    if (IsCharacterValidForSeven(currentChar))
                    {
                        return index;
                    }
                }
            }

            // Reached when no complete escape occurs, including when input ends mid-sequence, as
            // with a trailing \x6.
            return -1;
        }

        /// <summary>
        /// Accepts the second hex digit after a leading 6: 1–9 and A–F in either case, giving codes
        /// 0x61–0x6F (a–o). '0' is left out, so 0x60 is never decoded.
        /// </summary>
        private static bool IsCharacterValidForSix(char c)
        {
            switch (c)
            {
                case '1':
                    return true;
                case '2':
                    return true;
                case '3':
                    return true;
                case '4':
                    return true;
                case '5':
                    return true;
                case '6':
                    return true;
                case '7':
                    return true;
                case '8':
                    return true;
                case '9':
                    return true;
                case 'A':
                    return true;
                case 'B':
                    return true;
                case 'C':
                    return true;
                case 'D':
                    return true;
                case 'E':
                    return true;
                case 'F':
                    return true;
                case 'a':
                    return true;
                case 'b':
                    return true;
                case 'c':
                    return true;
                case 'd':
                    return true;
                case 'e':
                    return true;
                case 'f':
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Accepts the second hex digit after a leading 7: 0–9 and A or a, giving codes 0x70–0x7A
        /// (p–z). B–F are left out, so 0x7B–0x7F are never decoded.
        /// </summary>
        private static bool IsCharacterValidForSeven(char c)
        {
            switch (c)
            {
                case '0':
                    return true;
                case '1':
                    return true;
                case '2':
                    return true;
                case '3':
                    return true;
                case '4':
                    return true;
                case '5':
                    return true;
                case '6':
                    return true;
                case '7':
                    return true;
                case '8':
                    return true;
                case '9':
                    return true;
                case 'A':
                    return true;
                case 'a':
                    return true;
                default:
                    return false;
            }
        }

        private static string ReplaceJavaScriptAlphaEscapes(string value, int startIndex)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // -1 or an out-of-range start means there is nothing to decode, so the input is
            // returned untouched.
            if (startIndex == -1 || startIndex >= value.Length)
            {
                return value;
            }

            // Each decoded escape turns at least four characters into one, so the output is
            // shorter than the input. Length minus 4 is only the starting capacity. With an index
            // from the finder the input holds a whole escape and so has at least 4 characters,
            // which keeps the capacity from going negative.
            var sb = new StringBuilder(value.Length - 4);

            // The prefix before the first known escape is copied without parsing.
            for (var j = 0; j < startIndex; j++)
            {
                sb.Append(value[j]);
            }

            // Set at every backslash seen in None, before any other state is entered. This gives
            // the failure and end-of-input copies a valid start.
            var potentialEscapeStart = -1;

            // Placeholders only: the braced-form states overwrite both before UnicodeBothDigits
            // reads them.
            var firstChar = '1';
            var secondChar = '1';

            var escape = JSEscapeParseState.None;

            for (int i = startIndex; i < value.Length; i++)
            {
                var currentChar = value[i];

                if (escape == JSEscapeParseState.None)
                {
                    // The backslash is held back rather than appended; it reaches the output only
                    // if the attempt fails.
                    if (currentChar == '\\')
                    {
                        potentialEscapeStart = i;
                        escape = JSEscapeParseState.SlashFound;
                        continue;
                    }
                    else
                    {
                        sb.Append(currentChar);
                        continue;
                    }
                }
                else if (escape == JSEscapeParseState.SlashFound)
                {
                    switch (currentChar)
                    {
                        case 'u':
                            escape = JSEscapeParseState.UFound;
                            break;
                        case 'x':
                            escape = JSEscapeParseState.XFound;
                            break;
                        default:
                            escape = JSEscapeParseState.None;
                            // A backslash followed by any other character, such as n, is restored
                            // as those two characters.
                            AppendMissingCharactersDueToInvalidEscape(value, sb, potentialEscapeStart, i);
                            break;
                    }

                    continue;
                }
                else if (escape == JSEscapeParseState.UFound)
                {
                    switch (currentChar)
                    {
                        case '0':
                            escape = JSEscapeParseState.LongFirstZero;
                            break;
                        case '{':
                            escape = JSEscapeParseState.OpenCurly;
                            break;
                        default:
                            escape = JSEscapeParseState.None;
                            AppendMissingCharactersDueToInvalidEscape(value, sb, potentialEscapeStart, i);
                            break;
                    }

                    continue;
                }
                else if (escape == JSEscapeParseState.LongFirstZero)
                {
                    if (currentChar == '0')
                    {
                        escape = JSEscapeParseState.LongSecondZero;
                    }
                    else
                    {
                        escape = JSEscapeParseState.None;
                        AppendMissingCharactersDueToInvalidEscape(value, sb, potentialEscapeStart, i);
                    }

                    continue;
                }
                else if (escape == JSEscapeParseState.LongSecondZero)
                {
                    switch (currentChar)
                    {
                        case '6':
                            escape = JSEscapeParseState.LongSixFound;
                            break;
                        case '7':
                            escape = JSEscapeParseState.LongSevenFound;
                            break;
                        default:
                            escape = JSEscapeParseState.None;
                            AppendMissingCharactersDueToInvalidEscape(value, sb, potentialEscapeStart, i);
                            break;
                    }

                    continue;
                }
                else if (escape == JSEscapeParseState.OpenCurly)
                {
                    switch (currentChar)
                    {
                        case '0':
                            escape = JSEscapeParseState.OpenCurlyLeadingZero;
                            break;
                        case '6':
                            escape = JSEscapeParseState.UnicodeSixFound;
                            break;
                        case '7':
                            escape = JSEscapeParseState.UnicodeSevenFound;
                            break;
                        default:
                            escape = JSEscapeParseState.None;
                            AppendMissingCharactersDueToInvalidEscape(value, sb, potentialEscapeStart, i);
                            break;
                    }

                    continue;
                }
                else if (escape == JSEscapeParseState.OpenCurlyLeadingZero)
                {
                    switch (currentChar)
                    {
                        case '0':
                            escape = JSEscapeParseState.OpenCurlyLeadingZero;
                            break;
                        case '6':
                            escape = JSEscapeParseState.UnicodeSixFound;
                            break;
                        case '7':
                            escape = JSEscapeParseState.UnicodeSevenFound;
                            break;
                        default:
                            escape = JSEscapeParseState.None;
                            AppendMissingCharactersDueToInvalidEscape(value, sb, potentialEscapeStart, i);
                            break;
                    }

                    continue;
                }
                else if (escape == JSEscapeParseState.UnicodeSixFound)
                {
                    if (IsCharacterValidForSix(currentChar))
                    {
                        // The leading digit is fixed by the state, so only the second is saved
                        // until the closing brace confirms the escape.
                        firstChar = '6';
                        secondChar = currentChar;
                        escape = JSEscapeParseState.UnicodeBothDigits;
                    }
                    else
                    {
                        escape = JSEscapeParseState.None;
                        AppendMissingCharactersDueToInvalidEscape(value, sb, potentialEscapeStart, i);
                    }

                    continue;
                }
                else if (escape == JSEscapeParseState.UnicodeSevenFound)
                {
                    if (IsCharacterValidForSeven(currentChar))
                    {
                        firstChar = '7';
                        secondChar = currentChar;
                        escape = JSEscapeParseState.UnicodeBothDigits;
                    }
                    else
                    {
                        escape = JSEscapeParseState.None;
                        AppendMissingCharactersDueToInvalidEscape(value, sb, potentialEscapeStart, i);
                    }

                    continue;
                }
                else if (escape == JSEscapeParseState.UnicodeBothDigits)
                {
                    if (currentChar == '}')
                    {
                        sb.Append(GetCharForDigits(firstChar, secondChar));
                    }
                    else
                    {
                        AppendMissingCharactersDueToInvalidEscape(value, sb, potentialEscapeStart, i);
                    }

                    escape = JSEscapeParseState.None;
                    continue;
                }
                else if (escape == JSEscapeParseState.LongSixFound)
                {
                    if (IsCharacterValidForSix(currentChar))
                    {
                        sb.Append(GetCharForDigits('6', currentChar));
                    }
                    else
                    {
                        AppendMissingCharactersDueToInvalidEscape(value, sb, potentialEscapeStart, i);
                    }

                    escape = JSEscapeParseState.None;
                    continue;
                }
                else if (escape == JSEscapeParseState.LongSevenFound)
                {
                    if (IsCharacterValidForSeven(currentChar))
                    {
                        sb.Append(GetCharForDigits('7', currentChar));
                    }
                    else
                    {
                        AppendMissingCharactersDueToInvalidEscape(value, sb, potentialEscapeStart, i);
                    }

                    escape = JSEscapeParseState.None;
                    continue;
                }
                else if (escape == JSEscapeParseState.XFound)
                {
                    switch (currentChar)
                    {
                        case '6':
                            escape = JSEscapeParseState.HexSixFound;
                            break;
                        case '7':
                            escape = JSEscapeParseState.HexSevenFound;
                            break;
                        default:
                            escape = JSEscapeParseState.None;
                            AppendMissingCharactersDueToInvalidEscape(value, sb, potentialEscapeStart, i);
                            break;
                    }

                    continue;
                }
                else if (escape == JSEscapeParseState.HexSixFound)
                {
                    if (IsCharacterValidForSix(currentChar))
                    {
                        // \x6f becomes 'o', since lowercase hex digits map like uppercase ones.
                        sb.Append(GetCharForDigits('6', currentChar));
                    }
                    else
                    {
                        AppendMissingCharactersDueToInvalidEscape(value, sb, potentialEscapeStart, i);
                    }

                    escape = JSEscapeParseState.None;
                    continue;
                }
                else if (escape == JSEscapeParseState.HexSevenFound)
                {
                    if (IsCharacterValidForSeven(currentChar))
                    {
                        // \x70 becomes 'p'.
                        sb.Append(GetCharForDigits('7', currentChar));
                    }
                    else
                    {
                        AppendMissingCharactersDueToInvalidEscape(value, sb, potentialEscapeStart, i);
                    }

                    escape = JSEscapeParseState.None;
                }
            }

            if (escape != JSEscapeParseState.None)
            {
                AppendMissingCharactersDueToInvalidEscape(value, sb, potentialEscapeStart, value.Length - 1);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Appends value[index] through value[i] inclusive: the held-back part of a failed escape
        /// plus the character that ended it. With index 3 and i 6 it appends four characters. i
        /// must be a valid index, because value[i] is appended even when index exceeds i.
        /// </summary>
        private static void AppendMissingCharactersDueToInvalidEscape(string value, StringBuilder sb, int index, int i)
        {
            for (var j = index; j < i; j++)
            {
                sb.Append(value[j]);
            }

            sb.Append(value[i]);
        }

        /// <summary>
        /// Maps the two validated hex digits of a code in 0x61–0x7A to its lowercase letter: 6 with
        /// 1–F gives a–o, and 7 with 0–A gives p–z, with digits matched in either case. Any first
        /// digit other than '6' is handled as 7. The '\0' results are not reached from this class,
        /// because every caller checks the second digit first.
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
                    default:
                        return '\0';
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
                    default:
                        return '\0';
                }
            }
        }
    }
}
