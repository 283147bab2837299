using System;
using System.Globalization;
using System.Linq;
using System.Text;
using DalteNo.Utilities;

namespace LanlaTra.Sensors.Rasp.Rules.Xss
{
    public static class JavaScriptEscapeUtil
    {

        /// <summary>
        /// Returns a JavaScript decoded string.  This string should be checked for XSS after being JavaScript decoded.  This will attempt to decode the following formats.
        ///  \u00## - a four digit unicode escape
        /// \u{##} - two hex digits wrapped in curly braces
        /// \x## - two hex digits
        /// </summary>
        /// <param name="value">string to convert</param>
        /// <param name="replaced">out indicates that a change occurred</param>
        /// <returns>If replacements are present, a replaced string, otherwise the passed in string</returns>
        public static string ReplaceJavaScriptEscapes(string value, out bool replaced)
        {
            // Null and empty input come back unchanged, with replaced set to false.
            if (string.IsNullOrEmpty(value))
            {
                replaced = false;
                return value;
            }

            // normalize the string into NFC form
            StringInfo info = new StringInfo(value);
            // Normalize runs only when some text element spans more than one char, such as a
            // surrogate pair or a letter followed by a combining mark. Normalize() with no
            // argument uses form C.
            if (info.LengthInTextElements != value.Length)
            {
                value = value.Normalize();
            }


            // look for the beginning of an unicode escape
            int startIndex = FindFirstJavaScriptEscape(value);
            // With no complete escape, the string (normalized if needed) is returned and replaced
            // is false; ReplaceJavaScriptAlphaEscapes never runs for such input.
            if (startIndex == -1)
            {
                // we don't have any escapes for unicode values
                replaced = false;
                return value;
            }

            // This is true because the replace pass runs the same transitions from startIndex, so
            // the escape found there is always turned into a letter.
            replaced = true;

            // now that we have a starting index, we want to search for \u  \u{ \x
            return ReplaceJavaScriptAlphaEscapes(value, startIndex);
        }

        /// <summary>
        /// Runs a small state machine and returns the index of the backslash that opens the first
        /// complete letter escape, or -1 if there is none. Example: for "ab\x62" the states go
        /// None, SlashFound, XFound, HexSixFound, and the scan returns 2 on reading '2'.
        /// </summary>
        private static int FindFirstJavaScriptEscape(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return -1;
            }

            // Holds the position of the most recent backslash. It is read only on a successful
            // return, which can only happen after a backslash has moved the state out of None.
            int slashIndex = -1;

            JSEscapeParseState state = JSEscapeParseState.None;
            char c;
            for (int i = 0; i < value.Length; i++)
            {

                c = value[i];
                switch (state)
                {
                    case JSEscapeParseState.None:
                        {
                            // Only a backslash can start a candidate; every other character in
                            // state None is passed over.
                            if (c == '\\')
                            {
                                slashIndex = i;
                                state = JSEscapeParseState.SlashFound;
                            }
                            break;
                        }

                    case JSEscapeParseState.SlashFound:
                        {
                            // looking for u or x
                            switch (c)
                            {
                                case 'u':
                                    state = JSEscapeParseState.UFound;
                                    break;

                                case 'x':
                                    state = JSEscapeParseState.XFound;
                                    break;

                                // Any other character drops the candidate, and the scan carries on
                                // from the next character in state None. The dropping character is
                                // not looked at again.
                                default:
                                    state = JSEscapeParseState.None;
                                    break;
                            }
                            break;
                        }

                    case JSEscapeParseState.UFound:
                        {
                            switch (c)
                            {
                                case '0':
                                    // long form, two chars are expected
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
                        }

                    case JSEscapeParseState.LongFirstZero:
                        {
                            if (c == '0')
                            {
                                state = JSEscapeParseState.LongSecondZero;
                            }
                            else
                            {
                                state = JSEscapeParseState.None;
                            }
                            break;
                        }

                    case JSEscapeParseState.LongSecondZero:
                        {
                            // the only relevant values here are 6 or 7 for a-z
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
                        }

                    case JSEscapeParseState.OpenCurly:
                        {
                            // if we're at this state, we found a {, looking for 6 or 7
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
                        }

                    // The curly form still needs its closing brace, so a valid second digit only
                    // moves on to UnicodeBothDigits.
                    case JSEscapeParseState.UnicodeSixFound:
                        {
                            if (IsCharacterValidForSix(c))
                            {
                                state = JSEscapeParseState.UnicodeBothDigits;
                            }
                            else
                            {
                                state = JSEscapeParseState.None;
                            }
                            break;
                        }

                    case JSEscapeParseState.UnicodeSevenFound:
                        {
                            if (IsCharacterValidForSeven(c))
                            {
                                state = JSEscapeParseState.UnicodeBothDigits;
                            }
                            else
                            {
                                state = JSEscapeParseState.None;
                            }
                            break;
                        }

                    case JSEscapeParseState.UnicodeBothDigits:
                        {
                            if (c == '}')
                            {
                                return slashIndex;
                            }
                            else
                            {
                                state = JSEscapeParseState.None;
                            }
                            break;
                        }

                    // The long and \x forms end on their last digit, so they return here without
                    // needing a closing character.
                    case JSEscapeParseState.LongSixFound:
                        {
                            if (IsCharacterValidForSix(c))
                            {
                                return slashIndex;
                            }
                            else
                            {
                                state = JSEscapeParseState.None;
                            }
                            break;
                        }

                    case JSEscapeParseState.LongSevenFound:
                        {
                            if (IsCharacterValidForSeven(c))
                            {
                                return slashIndex;
                            }
                            else
                            {
                                state = JSEscapeParseState.None;
                            }
                            break;
                        }

                    // \x takes its two digits directly, with no leading zeros, and the first digit
                    // must be 6 or 7 just as in the other forms.
                    case JSEscapeParseState.XFound:
                        {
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
                        }

                    case JSEscapeParseState.HexSixFound:
                        {
                            if (IsCharacterValidForSix(c))
                            {
                                return slashIndex;
                            }
                            else
                            {
                                state = JSEscapeParseState.None;
                            }
                            break;
                        }

                    case JSEscapeParseState.HexSevenFound:
                        {
                            if (IsCharacterValidForSeven(c))
                            {
                                return slashIndex;
                            }
                            else
                            {
                                state = JSEscapeParseState.None;
                            }
                            break;
                        }
                }
            }
            return -1;
        }

        /// <summary>
        /// Accepts the low digit of 0x61 to 0x6F, which is a to o; 0 is left out because 0x60 is a
        /// backtick, not a letter. The bounds use neighbouring ASCII characters: ':' follows '9',
        /// '@' precedes 'A', 'G' follows 'F', '`' precedes 'a', and 'g' follows 'f'.
        /// </summary>
        private static bool IsCharacterValidForSix(char c)
        {
            // we are looking for 1-9, A-F, a-f
            if ((c > '0' && c < ':') || (c > '@' && c < 'G') || (c > '`' && c < 'g'))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts the low digit of 0x70 to 0x7A, which is p to z: any decimal digit, or A or a for
        /// 0x7A. B to F would go past z.
        /// </summary>
        private static bool IsCharacterValidForSeven(char c)
        {
            // we are looking for 0-9, A, a
            if ((c >= '0' && c < ':') || (c == 'A' || c == 'a'))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Is called only with an index from FindFirstJavaScriptEscape. The guards make a -1 or
        /// out-of-range index return the input unchanged.
        /// </summary>
        private static string ReplaceJavaScriptAlphaEscapes(string value, int startIndex)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            if (startIndex == -1 || startIndex >= value.Length)
            {
                // invalid starting index passed in.
                return value;
            }

            // The capacity is only a starting size. The caller has already found at least one
            // escape of four or more characters, so value.Length - 4 is never negative.
            StringBuilder sb = new StringBuilder(value.Length - 4);

            // Characters before the first escape are copied as they are, because the find pass saw
            // nothing there to replace.
            for (int i = 0; i < startIndex; i++)
            {
                sb.Append(value[i]);
            }

            // Parse through the string from startIndex.  Look to normalize escapes that decode into lower case alpha chars [a-z].  The following are triggers to test.
            //  \u00##, \u{##}, \x##
            // The following are the values that need to decode into alphas
            // \u0061 - \u007a (97-122)
            // \x61 - \x7a
            // \u{61} - \u{7a}

            int unicodeStart = -1;
            // firstDigit and secondDigit carry the curly form's digits until its closing brace
            // arrives. The long and \x forms convert on their last digit and do not use them.
            char firstDigit = '1';
            char secondDigit = '1';
            JSEscapeParseState state = JSEscapeParseState.None;

            char c;
            for (int i = startIndex; i < value.Length; i++)
            {
                c = value[i];
                switch (state)
                {
                    case JSEscapeParseState.None:
                        {
                            if (c == '\\')
                            {
                                // unicodeStart records where the candidate began, so a broken
                                // candidate can be copied back starting from its backslash.
                                unicodeStart = i;
                                state = JSEscapeParseState.SlashFound;
                            }
                            else
                            {
                                // Ordinary characters go straight to the output; a backslash is
                                // held back until it is clear whether it opens a letter escape.
                                sb.Append(c);
                            }
                            break;
                        }

                    case JSEscapeParseState.SlashFound:
                        {
                            // looking for u or x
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
                                    // A broken candidate is written back from its backslash
                                    // through the current character, and the scan resumes in None
                                    // at the next character. Example: "\q" is copied unchanged as
                                    // both characters.
                                    AppendMissingCharactersDueToInvalidEscape(value, sb, unicodeStart, i);
                                    break;
                            }
                            break;
                        }

                    case JSEscapeParseState.UFound:
                        {
                            switch (c)
                            {
                                case '0':
                                    // long form, two chars are expected
                                    state = JSEscapeParseState.LongFirstZero;
                                    break;

                                case '{':
                                    state = JSEscapeParseState.OpenCurly;
                                    break;

                                default:
                                    state = JSEscapeParseState.None;
                                    AppendMissingCharactersDueToInvalidEscape(value, sb, unicodeStart, i);
                                    break;
                            }

                            break;
                        }

                    case JSEscapeParseState.LongFirstZero:
                        {
                            if (c == '0')
                            {
                                state = JSEscapeParseState.LongSecondZero;
                            }
                            else
                            {
                                state = JSEscapeParseState.None;
                                AppendMissingCharactersDueToInvalidEscape(value, sb, unicodeStart, i);
                            }
                            break;
                        }

                    case JSEscapeParseState.LongSecondZero:
                        {
                            // the only relevant values here are 6 or 7 for a-z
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
                                    AppendMissingCharactersDueToInvalidEscape(value, sb, unicodeStart, i);
                                    break;
                            }
                            break;
                        }

                    case JSEscapeParseState.OpenCurly:
                        {
                            // if we're at this state, we found a {, looking for 6 or 7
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
                                    AppendMissingCharactersDueToInvalidEscape(value, sb, unicodeStart, i);
                                    break;
                            }
                            break;
                        }

                    // The digits are saved instead of converted here, because the closing brace
                    // still has to be seen before anything is written.
                    case JSEscapeParseState.UnicodeSixFound:
                        {
                            if (IsCharacterValidForSix(c))
                            {
                                firstDigit = '6';
                                secondDigit = c;
                                state = JSEscapeParseState.UnicodeBothDigits;
                            }
                            else
                            {
                                state = JSEscapeParseState.None;
                                AppendMissingCharactersDueToInvalidEscape(value, sb, unicodeStart, i);
                            }
                            break;
                        }

                    case JSEscapeParseState.UnicodeSevenFound:
                        {
                            if (IsCharacterValidForSeven(c))
                            {
                                firstDigit = '7';
                                secondDigit = c;
                                state = JSEscapeParseState.UnicodeBothDigits;
                            }
                            else
                            {
                                state = JSEscapeParseState.None;
                                AppendMissingCharactersDueToInvalidEscape(value, sb, unicodeStart, i);
                            }
                            break;
                        }

                    case JSEscapeParseState.UnicodeBothDigits:
                        {
                            if (c == '}')
                            {
                                sb.Append(GetCharForDigits(firstDigit, secondDigit));
                            }
                            else
                            {
                                AppendMissingCharactersDueToInvalidEscape(value, sb, unicodeStart, i);
                            }
                            state = JSEscapeParseState.None;
                            break;
                        }

                    case JSEscapeParseState.LongSixFound:
                        {
                            if (IsCharacterValidForSix(c))
                            {
                                sb.Append(GetCharForDigits('6', c));
                            }
                            else
                            {
                                AppendMissingCharactersDueToInvalidEscape(value, sb, unicodeStart, i);
                            }
                            state = JSEscapeParseState.None;
                            break;
                        }

                    case JSEscapeParseState.LongSevenFound:
                        {
                            if (IsCharacterValidForSeven(c))
                            {
                                sb.Append(GetCharForDigits('7', c));
                            }
                            else
                            {
                                AppendMissingCharactersDueToInvalidEscape(value, sb, unicodeStart, i);
                            }
                            state = JSEscapeParseState.None;
                            break;
                        }


                    // As in the find pass, \x needs 6 or 7 next; \x41 is copied back unchanged,
                    // because it would spell an upper-case letter.
                    case JSEscapeParseState.XFound:
                        {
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
                                    AppendMissingCharactersDueToInvalidEscape(value, sb, unicodeStart, i);
                                    break;
                            }
                            break;
                        }

                    case JSEscapeParseState.HexSixFound:
                        {
                            if (IsCharacterValidForSix(c))
                            {
                                // Example: \x6F produces 'o'. The second digit may be upper or
                                // lower case.
                                sb.Append(GetCharForDigits('6', c));
                            }
                            else
                            {
                                AppendMissingCharactersDueToInvalidEscape(value, sb, unicodeStart, i);
                            }
                            state = JSEscapeParseState.None;
                            break;
                        }

                    case JSEscapeParseState.HexSevenFound:
                        {
                            if (IsCharacterValidForSeven(c))
                            {
                                // Example: \x7A reaches HexSevenFound on '7' and produces 'z' on
                                // 'A'.
                                sb.Append(GetCharForDigits('7', c));
                            }
                            else
                            {
                                AppendMissingCharactersDueToInvalidEscape(value, sb, unicodeStart, i);
                            }
                            state = JSEscapeParseState.None;
                            break;
                        }
                }
            }

            if (state != JSEscapeParseState.None)
            {
                // we didn't finish off the unicode/hex escape, append what we haven't seen still
                AppendMissingCharactersDueToInvalidEscape(value, sb, unicodeStart, value.Length - 1);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Copies value from index through i inclusive: the held characters of a broken candidate
        /// plus the character that broke it.
        /// </summary>
        private static void AppendMissingCharactersDueToInvalidEscape(string value, StringBuilder sb, int index, int i)
        {
            // we did not finish an escape seq, add the missing chars
            for (int k = index; k < i; k++)
            {
                sb.Append(value[k]);
            }
            sb.Append(value[i]);
        }

        /// <summary>
        /// Convert two hex digits to the matching lower case alpha character.
        /// Assumes the characters are 6[1-9A-Fa-f] or 7[0-9Aa]
        /// </summary>
        /// <param name="firstDigit"></param>
        /// <param name="secondDigit"></param>
        /// <returns></returns>
        private static char GetCharForDigits(char firstDigit, char secondDigit)
        {
            // The result is 0x60 plus the second digit read as hex when the first digit is '6',
            // and 0x70 plus it when the first is '7'; for example, ('6','4') is 0x64, which is
            // 'd'. Callers pass only pairs accepted by IsCharacterValidForSix or
            // IsCharacterValidForSeven, and every such pair has a case below.
            if (firstDigit == '6')
            {
                // we're in the form of \u006?, these are the values we need for a-o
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
                }
            }
            else
            {
                // we're in the form of \u007?, these are the values we need for p-z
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
                    case 'a':
                        return 'z';

                }
            }

            // This is reached only for a pair outside those that the two validators accept.
            return '\0';
        }
    }
}
