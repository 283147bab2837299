using System;
using System.Globalization;
using System.Text;

namespace LanlaTra.Product.Protect.Rules.Xss.Decoding
{
    public static class JavaScriptEscapeUtil
    {
        /// <summary>
        /// Returns the input with replaced false for null or empty input, or when no complete
        /// escape exists; otherwise sets replaced to true and returns the decoded string. For
        /// example, "\x61lert(1)" comes back as "alert(1)" with replaced true, while "\q" comes
        /// back unchanged with replaced false.
        /// </summary>
        public static string ReplaceJavaScriptEscapes(string value, out bool replaced)
        {
            replaced = false;

            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // LengthInTextElements counts grapheme clusters, so it is below Length when the string
            // holds surrogate pairs or combining marks. Only then is the string normalized, to
            // form C by default, which can merge a base letter with its combining mark. All later
            // indexes are taken from this possibly normalized string, so the search and the
            // replacement stay aligned.
            var textElementEnumerator = new StringInfo(value);
            var lengthInTextElements = textElementEnumerator.LengthInTextElements;
            var length = value.Length;

            if (lengthInTextElements != length)
            {
                value = value.Normalize();
            }

            var valueToSearchForJavaScpriptEscapes = value;
            var firstValueTextElement = FindFirstJavaScriptEscape(valueToSearchForJavaScpriptEscapes);

            // -1 means no complete escape; the value returned here is the normalized one if
            // normalization ran above.
            if (firstValueTextElement == -1)
            {
                return value;
            }

            replaced = true;

            // The index passed on is the backslash of the first complete escape, so the replacer
            // copies everything before it without parsing.
            return ReplaceJavaScriptAlphaEscapes(value, firstValueTextElement);
        }

        /// <summary>
        /// Runs the escape state machine without building output and returns the index of the
        /// backslash that opens the first complete escape, or -1. result is overwritten at each
        /// backslash seen in the None state, so a broken attempt moves it on. For example, in
        /// "\xZZ\x62" result goes from 0 to 4, and 4 is returned.
        /// </summary>
        private static int FindFirstJavaScriptEscape(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return -1;
            }

            var result = -1;
            // result stays -1 until a backslash is seen in the None state.
            var state = JSEscapeParseState.None;

            for (var index = 0; index < value.Length; index++)
            {
                var c = value[index];

                switch (state)
                {
                    case JSEscapeParseState.None:
                        if (c == '\\')
                        {
                            result = index;
                            state = JSEscapeParseState.SlashFound;
                        }

                        break;

                    case JSEscapeParseState.SlashFound:
                        if (c == 'u')
                        {
                            state = JSEscapeParseState.UFound;
                        }
                        else if (c == 'x')
                        {
                            state = JSEscapeParseState.XFound;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                        }
                        break;

                    case JSEscapeParseState.UFound:
                        if (c == '0')
                        {
                            state = JSEscapeParseState.LongFirstZero;
                        }
                        else if (c == '{')
                        {
                            state = JSEscapeParseState.OpenCurly;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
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

                    // A 6 or 7 after the two zeros chooses which digit check the final character
                    // must pass.
                    case JSEscapeParseState.LongSecondZero:
                        if (c == '6')
                        {
                            state = JSEscapeParseState.LongSixFound;
                        }
                        else if (c == '7')
                        {
                            state = JSEscapeParseState.LongSevenFound;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                        }

                        break;

                    case JSEscapeParseState.OpenCurly:
                        if (c == '0')
                        {
                            state = JSEscapeParseState.OpenCurlyLeadingZero;
                        }
                        else if (c == '6')
                        {
                            state = JSEscapeParseState.UnicodeSixFound;
                        }
                        else if (c == '7')
                        {
                            state = JSEscapeParseState.UnicodeSevenFound;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                        }

                        break;

                    case JSEscapeParseState.OpenCurlyLeadingZero:
                        if (c == '0')
                        {
                            state = JSEscapeParseState.OpenCurlyLeadingZero;
                        }
                        else if (c == '6')
                        {
                            state = JSEscapeParseState.UnicodeSixFound;
                        }
                        else if (c == '7')
                        {
                            state = JSEscapeParseState.UnicodeSevenFound;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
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
                            return result;
                        }

                        state = JSEscapeParseState.None;

                        break;

                    // The four-digit and \x forms are complete once their last digit passes the
                    // check, so the scan returns as soon as that digit arrives.
                    case JSEscapeParseState.LongSixFound:
                        if (IsCharacterValidForSix(c))
                        {
                            return result;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                        }

                        break;

                    case JSEscapeParseState.LongSevenFound:
                        if (IsCharacterValidForSeven(c))
                        {
                            return result;
                        }

                        break;

                    // \x must be followed directly by 6 or 7, and this form carries exactly two
                    // hex digits.
                    case JSEscapeParseState.XFound:
                        if (c == '6')
                        {
                            state = JSEscapeParseState.HexSixFound;
                        }
                        else if (c == '7')
                        {
                            state = JSEscapeParseState.HexSevenFound;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                        }

                        break;

                    case JSEscapeParseState.HexSixFound:
                        if (IsCharacterValidForSix(c))
                        {
                            return result;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                        }

                        break;

                    case JSEscapeParseState.HexSevenFound:
                        if (IsCharacterValidForSeven(c))
                        {
                            return result;
                        }

                        break;
                }
            }

            return -1;
        }

        /// <summary>
        /// Accepts 1–9, A–F and a–f, the second digits of codes 0x61 to 0x6F, which are the letters
        /// a to o. 0 is excluded, so 0x60 does not qualify.
        /// </summary>
        private static bool IsCharacterValidForSix(char c)
        {
            return
                c > '0' && c < ':' ||
                c > '@' && c < 'G' ||
                c > '`' && c < 'g';
        }

        /// <summary>
        /// Accepts 0–9 and A or a, the second digits of codes 0x70 to 0x7A, which are the letters p
        /// to z. Together with the six check, this limits decoding to lowercase a to z.
        /// </summary>
        private static bool IsCharacterValidForSeven(char c)
        {
            return
                c > '/' && c < ':' ||
                c == 'A' ||
                c == 'a';
        }

        /// <summary>
        /// Copies value up to startIndex unchanged, then replays the same state machine from there.
        /// Plain characters are appended as they come, and a completed escape appends its decoded
        /// letter. An escape that breaks off appends its raw text, from its backslash through the
        /// current character.
        /// </summary>
        private static string ReplaceJavaScriptAlphaEscapes(string value, int startIndex)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            if (startIndex == -1 || startIndex >= value.Length)
            {
                return value;
            }

            var result = new StringBuilder(value.Length - 4);
            var i = 0;

            while (i < startIndex)
            {
                result.Append(value[i]);
                i++;
            }

            // parsingIndex remembers the backslash of the escape being parsed so its raw text can
            // be restored. firstDigit and secondDigit hold the braced form's digits until }
            // confirms it; the other forms decode as soon as their last digit arrives.
            var parsingIndex = -1;
            var state = JSEscapeParseState.None;
            char firstDigit = '1';
            char secondDigit = '1';

            // Each character from startIndex on is appended as plain text, held while an escape is
            // parsed, or emitted when that escape completes or fails.
            for (var index = startIndex; index < value.Length; index++)
            {
                var c = value[index];

                switch (state)
                {
                    case JSEscapeParseState.None:
                        if (c == '\\')
                        {
                            parsingIndex = index;
                            state = JSEscapeParseState.SlashFound;
                            break;
                        }

                        result.Append(c);
                        break;

                    case JSEscapeParseState.SlashFound:
                        if (c == 'u')
                        {
                            state = JSEscapeParseState.UFound;
                        }
                        else if (c == 'x')
                        {
                            state = JSEscapeParseState.XFound;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                            // The backslash and the current character go back out verbatim, so \q
                            // stays \q. The current character is consumed here and is not examined
                            // as the start of a new escape.
                            AppendMissingCharactersDueToInvalidEscape(value, result, parsingIndex, index);
                        }
                        break;

                    // The transitions match FindFirstJavaScriptEscape, but each failing branch
                    // also restores the held text.
                    case JSEscapeParseState.UFound:
                        if (c == '0')
                        {
                            state = JSEscapeParseState.LongFirstZero;
                        }
                        else if (c == '{')
                        {
                            state = JSEscapeParseState.OpenCurly;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                            AppendMissingCharactersDueToInvalidEscape(value, result, parsingIndex, index);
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
                            AppendMissingCharactersDueToInvalidEscape(value, result, parsingIndex, index);
                        }
                        break;

                    case JSEscapeParseState.LongSecondZero:

                        if (c == '6')
                        {
                            state = JSEscapeParseState.LongSixFound;
                        }
                        else if (c == '7')
                        {
                            state = JSEscapeParseState.LongSevenFound;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                            AppendMissingCharactersDueToInvalidEscape(value, result, parsingIndex, index);
                        }
                        break;

                    case JSEscapeParseState.OpenCurly:
                        if (c == '0')
                        {
                            state = JSEscapeParseState.OpenCurlyLeadingZero;
                        }
                        else if (c == '6')
                        {
                            state = JSEscapeParseState.UnicodeSixFound;
                        }
                        else if (c == '7')
                        {
                            state = JSEscapeParseState.UnicodeSevenFound;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                            AppendMissingCharactersDueToInvalidEscape(value, result, parsingIndex, index);
                        }
                        break;

                    case JSEscapeParseState.OpenCurlyLeadingZero:
                        if (c == '0')
                        {
                            state = JSEscapeParseState.OpenCurlyLeadingZero;
                        }
                        else if (c == '6')
                        {
                            state = JSEscapeParseState.UnicodeSixFound;
                        }
                        else if (c == '7')
                        {
                            state = JSEscapeParseState.UnicodeSevenFound;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                            AppendMissingCharactersDueToInvalidEscape(value, result, parsingIndex, index);
                        }
                        break;

                    // The digits are stored rather than decoded here, because the escape counts
                    // only if } follows.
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
                            AppendMissingCharactersDueToInvalidEscape(value, result, parsingIndex, index);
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
                            AppendMissingCharactersDueToInvalidEscape(value, result, parsingIndex, index);
                        }
                        break;

                    case JSEscapeParseState.UnicodeBothDigits:

                        if (c == '}')
                        {
                            result.Append(GetCharForDigits(firstDigit, secondDigit));
                        }
                        else
                        {
                            AppendMissingCharactersDueToInvalidEscape(value, result, parsingIndex, index);
                        }
                        state = JSEscapeParseState.None;
                        break;

                    case JSEscapeParseState.LongSixFound:
                        if (IsCharacterValidForSix(c))
                        {
                            result.Append(GetCharForDigits('6', c));
                        }
                        else
                        {
                            AppendMissingCharactersDueToInvalidEscape(value, result, parsingIndex, index);
                        }
                        state = JSEscapeParseState.None;
                        break;

                    case JSEscapeParseState.LongSevenFound:
                        if (IsCharacterValidForSeven(c))
                        {
                            result.Append(GetCharForDigits('7', c));
                        }
                        else
                        {
                            AppendMissingCharactersDueToInvalidEscape(value, result, parsingIndex, index);
                        }
                        state = JSEscapeParseState.None;
                        break;

                    // \x followed by something other than 6 or 7 is copied back unchanged, so \x41
                    // stays \x41 and uppercase letters are not decoded.
                    case JSEscapeParseState.XFound:
                        if (c == '6')
                        {
                            state = JSEscapeParseState.HexSixFound;
                        }
                        else if (c == '7')
                        {
                            state = JSEscapeParseState.HexSevenFound;
                        }
                        else
                        {
                            state = JSEscapeParseState.None;
                            AppendMissingCharactersDueToInvalidEscape(value, result, parsingIndex, index);
                        }

                        break;

                    // \x6f becomes o; \x6g is copied back as \x6g because g fails the check.
                    case JSEscapeParseState.HexSixFound:
                        if (IsCharacterValidForSix(c))
                        {
                            result.Append(GetCharForDigits('6', c));
                        }
                        else
                        {
                            AppendMissingCharactersDueToInvalidEscape(value, result, parsingIndex, index);
                        }
                        state = JSEscapeParseState.None;
                        break;

                    case JSEscapeParseState.HexSevenFound:
                        if (IsCharacterValidForSeven(c))
                        {
                            result.Append(GetCharForDigits('7', c));
                        }
                        else
                        {
                            AppendMissingCharactersDueToInvalidEscape(value, result, parsingIndex, index);
                        }
                        state = JSEscapeParseState.None;
                        break;
                }
            }

            // An escape still open when the input ends is copied back from its backslash to the
            // last character, so no input is dropped. For example, "\x61\x6" becomes "a\x6".
            if (state != JSEscapeParseState.None)
            {
                AppendMissingCharactersDueToInvalidEscape(value, result, parsingIndex, value.Length - 1);
            }

            return result.ToString();
        }

        /// <summary>
        /// Appends value from index through i, inclusive of both ends. Callers pass the escape's
        /// backslash position and the position of the character that broke or ended it. For
        /// example, 4 and 6 in "\x61\x6" append "\x6".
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
        /// Maps the two low hex digits of a code from 0x61 to 0x7A to its letter, returning NUL for
        /// other pairs. Under 6, lowercase a–f are matched directly, and other digits go by their
        /// distance from '1'. '1'–'9' give 0–8 for a–i, and uppercase 'A'–'F' give 16–21 for j–o;
        /// for example, 'C' minus '1' is 18, which gives l.
        /// </summary>
        private static char GetCharForDigits(char firstDigit, char secondDigit)
        {
            switch (firstDigit)
            {
                case '6':
                    switch (secondDigit)
                    {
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

                    var index = secondDigit - '1';

                    switch (index)
                    {
                        case 0:
                            return 'a';

                        case 1:
                            return 'b';

                        case 2:
                            return 'c';

                        case 3:
                            return 'd';

                        case 4:
                            return 'e';

                        case 5:
                            return 'f';

                        case 6:
                            return 'g';

                        case 7:
                            return 'h';
                        case 8:
                            return 'i';
                        case 16:
                            return 'j';
                        case 17:
                            return 'k';
                        case 18:
                            return 'l';
                        case 19:
                            return 'm';
                        case 20:
                            return 'n';
                        case 21:
                            return 'o';
                    }

                    break;

                // Under 7, digits 0–9 give p to y, and A or a gives z.
                case '7':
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

                    break;
            }

            // Reached when the first digit is neither 6 nor 7, or the second digit is outside that
            // branch's cases.
            return '\0';
        }
    }
}
