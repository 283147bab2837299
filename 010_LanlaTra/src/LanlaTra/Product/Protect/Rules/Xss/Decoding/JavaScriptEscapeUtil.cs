using System;
using System.Globalization;
using System.Text;

namespace LanlaTra.Product.Protect.Rules.Xss.Decoding
{
    /// <summary>
    /// See https://code.google.com/p/owaspantisamy/source/browse/trunk/java/AntiSamy/src/main/java/org/owasp/validator/html/util/JavaScriptEscapeUtil.java?r=1073
    /// </summary>
    public static class JavaScriptEscapeUtil
    {
        /// <param name="value">The data to decode.</param>
        /// <returns>A JavaScript escape decoded string.</returns>
        public static string ReplaceJavaScriptEscapes(string value, out bool replaced)
        {
            // Null or empty input comes back unchanged with replaced set to false, before
            // StringInfo is built.
            if (String.IsNullOrEmpty(value))
            {
                replaced = false;
                return value;
            }

            /*
             * Normalizing the value Decodes any string that may contain glyphs in it.
             * http://www.w3schools.com/jsref/jsref_normalize.asp
             */
            StringInfo si = new StringInfo(value);
            int numberOfCharacters = si.LengthInTextElements;
            // LengthInTextElements counts text elements, so any combining mark or surrogate pair
            // makes it differ from Length. Normalize() uses composed form C: for example, "e"
            // followed by U+0301 has Length 2 and one text element, and it becomes the single
            // character "é".
            if (value.Length != numberOfCharacters)
            {
                value = value.Normalize();
            }

            /*
             * Firstly, to get best performance, we only execute the replacement when there is
             * a chance of the input being in the correct format.
             */
            int match = FindFirstJavaScriptEscape(value);

            // replaced reports only that an escape was found. A value changed by Normalize alone
            // still returns with replaced set to false.
            switch (match)
            {
                // No javascript escapes, simply return
                case -1:
                    replaced = false;
                    return value;

                // Javascript escapes found, continue on.
                default:
                    replaced = true;
                    break;
            }

            // The found index is passed on so that the replacer copies everything before it
            // verbatim instead of walking it again.
            return ReplaceJavaScriptAlphaEscapes(value, match);
        }

        /// <summary>
        /// Returns the index of the backslash that opens the first sequence the state machine
        /// accepts, or -1 if there is none. For example, with "a\x61" the backslash at 1 moves to
        /// SlashFound, 'x' to XFound and '6' to HexSixFound, and '1' passes IsCharacterValidForSix,
        /// so 1 is returned.
        /// </summary>
        private static int FindFirstJavaScriptEscape(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return -1;
            }

            int indexOfEvasion = -1;

            JSEscapeParseState state = JSEscapeParseState.None;
            char charAtIndex;
            for (int i = 0; i < value.Length;)
            {
                charAtIndex = value[i];

                // A character that breaks a partial sequence resets the state to None and is
                // consumed rather than checked again as a new start. In "\\x61" the second
                // backslash only cancels the first, so the x61 that follows is never seen as an
                // escape. ReplaceJavaScriptAlphaEscapes resets the same way, so the two methods
                // agree.
                switch (state)
                {
                    case JSEscapeParseState.None:
                        if (charAtIndex == '\\')
                        {
                            // We found a backslash, start a new find
                            indexOfEvasion = i;
                            state = JSEscapeParseState.SlashFound;
                        }

                        break;

                    // After a backslash only 'u' and 'x' continue the sequence. Other escapes such
                    // as \n or \" are left alone.
                    case JSEscapeParseState.SlashFound:
                        switch (charAtIndex)
                        {
                            case 'u':
                                state = JSEscapeParseState.UFound;
                                break;

                            case 'x':
                                state = JSEscapeParseState.XFound;
                                break;
                            default:
                                state = JSEscapeParseState.None;
                                // Not an escape we care about
                                break;
                        }

                        break;

                    case JSEscapeParseState.UFound:
                        switch (charAtIndex)
                        {
                            case '0':
                                state = JSEscapeParseState.LongFirstZero;
                                break;
                            case '{':
                                state = JSEscapeParseState.OpenCurly;
                                break;
                            default:
                                state = JSEscapeParseState.None;
                                // Not an escape we care about
                                break;
                        }

                        break;

                    case JSEscapeParseState.LongFirstZero:
                        if (charAtIndex == '0')
                        {
                            state = JSEscapeParseState.LongSecondZero;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                            // Not an escape we care about
                        }

                        break;

                    // Only 6 and 7 are accepted as the high hex digit, which limits matches to
                    // code points 0x61 to 0x7A.
                    case JSEscapeParseState.LongSecondZero:
                        switch (charAtIndex)
                        {
                            case '6':
                                state = JSEscapeParseState.LongSixFound;
                                break;
                            case '7':
                                state = JSEscapeParseState.LongSevenFound;
                                break;
                            default:
                                state = JSEscapeParseState.None;
                                // Not an escape we care about
                                break;
                        }

                        break;

                    case JSEscapeParseState.OpenCurly:
                        switch (charAtIndex)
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
                                // Not an escape we care about
                                break;
                        }

                        break;

                    case JSEscapeParseState.OpenCurlyLeadingZero:
                        switch (charAtIndex)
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
                        if (IsCharacterValidForSix(charAtIndex))
                        {
                            state = JSEscapeParseState.UnicodeBothDigits;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                            // Not an escape we care about
                        }

                        break;

                    case JSEscapeParseState.UnicodeSevenFound:
                        if (IsCharacterValidForSeven(charAtIndex))
                        {
                            state = JSEscapeParseState.UnicodeBothDigits;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                            // Not an escape we care about
                        }

                        break;

                    case JSEscapeParseState.UnicodeBothDigits:
                        // We now know that we have an escape
                        if (charAtIndex == '}')
                        {
                            return indexOfEvasion;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                            // Not an escape we care about
                        }

                        break;

                    case JSEscapeParseState.LongSixFound:
                        if (IsCharacterValidForSix(charAtIndex))
                        {
                            return indexOfEvasion;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                            // Not an escape we care about
                        }

                        break;
                    case JSEscapeParseState.LongSevenFound:
                        if (IsCharacterValidForSeven(charAtIndex))
                        {
                            return indexOfEvasion;
                        }

                        break;

                    case JSEscapeParseState.XFound:
                        switch (charAtIndex)
                        {
                            case '6':
                                state = JSEscapeParseState.HexSixFound;
                                break;
                            case '7':
                                state = JSEscapeParseState.HexSevenFound;
                                break;
                            default:
                                state = JSEscapeParseState.None;
                                // Not an escape we care about
                                break;
                        }

                        break;

                    case JSEscapeParseState.HexSixFound:
                        if (IsCharacterValidForSix(charAtIndex))
                        {
                            return indexOfEvasion;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                            // Not an escape we care about
                        }

                        break;

                    case JSEscapeParseState.HexSevenFound:
                        if (IsCharacterValidForSeven(charAtIndex))
                        {
                            return indexOfEvasion;
                        }

                        break;
                }

                i++;
            }

            return -1;
        }

        /// <summary>
        /// Accepts the low digit that follows a 6: 1 to 9 and A to F in either case, covering 0x61
        /// 'a' to 0x6F 'o'. '0' is rejected, so 0x60 is never decoded.
        /// </summary>
        private static bool IsCharacterValidForSix(char c)
        {
            return c >= '1' && c <= '9'
                   || c >= 'A' && c <= 'F'
                   || c >= 'a' && c <= 'f';
        }

        /// <summary>
        /// Accepts the low digit that follows a 7: 0 to 9 and A in either case, covering 0x70 'p'
        /// to 0x7A 'z'.
        /// </summary>
        private static bool IsCharacterValidForSeven(char c)
        {
            return c >= '0' && c <= '9'
                   || c == 'a'
                   || c == 'A';
        }

        /// <summary>
        /// Rebuilds the string from startIndex, which is the backslash reported by
        /// FindFirstJavaScriptEscape, and copies the characters before it unchanged. Inside the
        /// loop, a backslash and the characters after it are held back until the sequence either
        /// decodes to one letter or fails. On failure, AppendMissingCharactersDueToInvalidEscape
        /// writes the held characters out unchanged.
        /// </summary>
        private static string ReplaceJavaScriptAlphaEscapes(string value, int startIndex)
        {
            if (String.IsNullOrEmpty(value))
            {
                return value;
            }

            if (startIndex == -1)
            {
                return value;
            }

            if (startIndex >= value.Length)
            {
                return value;
            }

            // The capacity is only a starting size. FindFirstJavaScriptEscape needs at least four
            // characters (\x61) to report an index, so value.Length - 4 cannot go negative on the
            // path from ReplaceJavaScriptEscapes.
            StringBuilder sb = new StringBuilder(value.Length - 4);

            for (int i = 0; i < startIndex; i++)
            {
                sb.Append(value[i]);
            }
            // Placeholders for the braced form, which must store its two digits because the letter
            // can only be written once the closing '}' arrives. UnicodeBothDigits is reachable
            // only after both digits have been set.
            char firstDigit = '1';
            char secondDigit = '1';
            int indexOfEscape = -1;

            JSEscapeParseState state = JSEscapeParseState.None;
            char charAtIndex;

            // The state machine restarts at startIndex rather than stopping after one hit, so
            // every later escape in the string is decoded as well, not just the first.
            for (int i = startIndex; i < value.Length;)
            {
                charAtIndex = value[i];

                switch (state)
                {
                    case JSEscapeParseState.None:
                        // The backslash is not appended yet. indexOfEscape records where the
                        // held-back run begins, so a failed sequence can be written out from
                        // there.
                        if (charAtIndex == '\\')
                        {
                            // We found an attempted javascript escape
                            indexOfEscape = i;
                            state = JSEscapeParseState.SlashFound;
                        }
                        else
                        {
                            sb.Append(charAtIndex);
                        }

                        break;

                    case JSEscapeParseState.SlashFound:
                        switch (charAtIndex)
                        {
                            case 'u':
                                state = JSEscapeParseState.UFound;
                                break;
                            case 'x':
                                state = JSEscapeParseState.XFound;
                                break;
                            default:
                                state = JSEscapeParseState.None;
                                // For example, with "\q" the held backslash and the 'q' that broke
                                // the sequence are both appended, leaving "\q" unchanged.
                                AppendMissingCharactersDueToInvalidEscape(value, sb, indexOfEscape, i);
                                break;
                        }

                        break;

                    case JSEscapeParseState.UFound:
                        switch (charAtIndex)
                        {
                            case '0':
                                state = JSEscapeParseState.LongFirstZero;
                                break;
                            case '{':
                                state = JSEscapeParseState.OpenCurly;
                                break;
                            default:
                                state = JSEscapeParseState.None;
                                AppendMissingCharactersDueToInvalidEscape(value, sb, indexOfEscape, i);
                                break;
                        }

                        break;

                    case JSEscapeParseState.LongFirstZero:
                        if (charAtIndex == '0')
                        {
                            state = JSEscapeParseState.LongSecondZero;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                            AppendMissingCharactersDueToInvalidEscape(value, sb, indexOfEscape, i);
                        }

                        break;

                    case JSEscapeParseState.LongSecondZero:
                        switch (charAtIndex)
                        {
                            case '6':
                                state = JSEscapeParseState.LongSixFound;
                                break;
                            case '7':
                                state = JSEscapeParseState.LongSevenFound;
                                break;
                            default:
                                state = JSEscapeParseState.None;
                                AppendMissingCharactersDueToInvalidEscape(value, sb, indexOfEscape, i);
                                break;
                        }

                        break;

                    case JSEscapeParseState.OpenCurly:
                        switch (charAtIndex)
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
                                AppendMissingCharactersDueToInvalidEscape(value, sb, indexOfEscape, i);
                                break;
                        }

                        break;

                    case JSEscapeParseState.OpenCurlyLeadingZero:
                        switch (charAtIndex)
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
                                AppendMissingCharactersDueToInvalidEscape(value, sb, indexOfEscape, i);
                                break;
                        }

                        break;

                    // Six and seven use different digit checks, so only 'a' (0x61) to 'z' (0x7A)
                    // can decode.
                    case JSEscapeParseState.UnicodeSixFound:
                        if (IsCharacterValidForSix(charAtIndex))
                        {
                            firstDigit = '6';
                            secondDigit = charAtIndex;
                            state = JSEscapeParseState.UnicodeBothDigits;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                            AppendMissingCharactersDueToInvalidEscape(value, sb, indexOfEscape, i);
                        }

                        break;

                    case JSEscapeParseState.UnicodeSevenFound:
                        if (IsCharacterValidForSeven(charAtIndex))
                        {
                            firstDigit = '7';
                            secondDigit = charAtIndex;
                            state = JSEscapeParseState.UnicodeBothDigits;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                            AppendMissingCharactersDueToInvalidEscape(value, sb, indexOfEscape, i);
                        }

                        break;

                    case JSEscapeParseState.UnicodeBothDigits:
                        if (charAtIndex == '}')
                        {
                            sb.Append(GetCharForDigits(firstDigit, secondDigit));
                        }
                        else
                        {
                            AppendMissingCharactersDueToInvalidEscape(value, sb, indexOfEscape, i);
                        }

                        // Every complete or broken sequence returns the state to None, so the next
                        // character is read fresh.
                        state = JSEscapeParseState.None;
                        break;

                    case JSEscapeParseState.LongSixFound:
                        if (IsCharacterValidForSix(charAtIndex))
                        {
                            sb.Append(GetCharForDigits('6', charAtIndex));
                        }
                        else
                        {
                            AppendMissingCharactersDueToInvalidEscape(value, sb, indexOfEscape, i);
                        }

                        state = JSEscapeParseState.None;
                        break;
                    case JSEscapeParseState.LongSevenFound:
                        if (IsCharacterValidForSeven(charAtIndex))
                        {
                            sb.Append(GetCharForDigits('7', charAtIndex));
                        }
                        else
                        {
                            AppendMissingCharactersDueToInvalidEscape(value, sb, indexOfEscape, i);
                        }

                        state = JSEscapeParseState.None;
                        break;

                    case JSEscapeParseState.XFound:
                        switch (charAtIndex)
                        {
                            case '6':
                                state = JSEscapeParseState.HexSixFound;
                                break;
                            case '7':
                                state = JSEscapeParseState.HexSevenFound;
                                break;
                            default:
                                state = JSEscapeParseState.None;
                                AppendMissingCharactersDueToInvalidEscape(value, sb, indexOfEscape, i);
                                break;
                        }

                        break;

                    case JSEscapeParseState.HexSixFound:
                        if (IsCharacterValidForSix(charAtIndex))
                        {
                            sb.Append(GetCharForDigits('6', charAtIndex));
                        }
                        else
                        {
                            AppendMissingCharactersDueToInvalidEscape(value, sb, indexOfEscape, i);
                        }

                        state = JSEscapeParseState.None;
                        break;

                    case JSEscapeParseState.HexSevenFound:
                        if (IsCharacterValidForSeven(charAtIndex))
                        {
                            sb.Append(GetCharForDigits('7', charAtIndex));
                        }
                        else
                        {
                            AppendMissingCharactersDueToInvalidEscape(value, sb, indexOfEscape, i);
                        }

                        state = JSEscapeParseState.None;
                        break;
                }

                i++;
            }

            // Input that ends mid-sequence leaves held characters unwritten, so they are appended
            // from indexOfEscape through the last character. For "ab\x6" the loop ends in
            // HexSixFound, and "\x6" is added back to give "ab\x6".
            if (state != JSEscapeParseState.None)
            {
                AppendMissingCharactersDueToInvalidEscape(value, sb, indexOfEscape, value.Length - 1);
            }

            // Decoded characters are only 'a' to 'z' and never a backslash, so a single pass
            // cannot leave a newly formed escape behind.
            return sb.ToString();
        }

        /// <summary>
        /// Writes value[index] through value[i] inclusive, which is the held-back run plus the
        /// character at i that ended it. index must not be -1, and callers reach this only after a
        /// backslash has set indexOfEscape.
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
        /// Maps a high digit and a low hex digit to the letter at that code point, and any
        /// firstDigit other than '6' is read as 7. Uppercase and lowercase low digits give the same
        /// letter: ('6','C') and ('6','c') both return 'l', and ('7','A') returns 'z'.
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
                    default:
                        // Lowercase a to f reach this point, and their offset from 'a' gives j to
                        // o. For example, 'c' - 'a' = 2 returns 'l'.
                        switch (secondDigit - 'a')
                        {
                            case 0:
                                return 'j';
                            case 1:
                                return 'k';
                            case 2:
                                return 'l';
                            case 3:
                                return 'm';
                            case 4:
                                return 'n';
                            case 5:
                                return 'o';
                        }

                        break;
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

            // Reached only for digits that the IsCharacterValidFor checks reject, which the
            // callers here never pass.
            return '\0';
        }
    }
}
