namespace LanlaTra.Product.Protect.Rules.Xss.Decoding
{
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// This is a set of helper methods used to replace JavaScript escapes with their representative characters.
    /// </summary>
    public static class JavaScriptEscapeUtil
    {
        /// <summary>
        /// Replaces JavaScript escapes that encode ASCII letters with the letters they represent.
        /// Supported forms:
        ///  - Hexadecimal:        \x61
        ///  - Unicode:            \u0061
        ///  - Unicode code point: \u{61} or \u{0061}
        /// The input is normalized first when it contains combined text elements.
        /// </summary>
        public static string ReplaceJavaScriptEscapes(string value, out bool replaced)
        {
            // Null or empty input skips all work: the same reference is returned, so null stays
            // null, and replaced is reported as false.
            if (!string.IsNullOrEmpty(value))
            {
                // StringInfo counts text elements, so the count differs from the UTF-16 length
                // when the input holds combining sequences or surrogate pairs. Plain ASCII input
                // never triggers normalization.
                if (!new StringInfo(value).LengthInTextElements.Equals(value.Length))
                {
                    // String.Normalize() without arguments applies Unicode Normalization Form C,
                    // composing base characters with their combining marks before the escape scan
                    // runs.
                    value = value.Normalize();
                }

                // The find pass is a read-only check. When no complete escape is present, the
                // caller gets the (possibly normalized) string back without allocating a
                // StringBuilder.
                int startIndex = FindFirstJavaScriptEscape(value);
                if (startIndex != -1)
                {
                    // Replaced is true once a complete escape exists, and the returned string has
                    // at least that escape decoded.
                    replaced = true;
                    return ReplaceJavaScriptAlphaEscapes(value, startIndex);
                }
            }

            // Also reached for a non-empty string with no complete escape, in which case the
            // returned value may still be the normalized copy.
            replaced = false;
            return value;
        }

        /// <summary>
        /// This will scan the input for the first javascript escape.
        /// This will return -1 if no escapes are found, or the index of the escape.
        /// It starts a linear search for the escape, and if an escape sequence indicator is found,
        /// it uses a parsing state machine to figure out if the escape is valid based on the
        /// current parse state. It will immediately return the index upon finding an escape
        /// that is deemed valid.
        /// </summary>
        private static int FindFirstJavaScriptEscape(string value)
        {
            // An empty or null string has nothing to scan and falls through to the -1 result.
            if (!string.IsNullOrEmpty(value))
            {
                // StartIndex remembers the backslash that opened the sequence being parsed,
                // because the result is the start of the escape, not the position where it
                // completes.
                int startIndex = -1;
                char currChar;
                // Each state records how much of an escape prefix has been matched so far; None
                // means no sequence is in progress.
                JSEscapeParseState parseState = JSEscapeParseState.None;

                for (int i = 0; i < value.Length; i++)
                {
                    currChar = value[i];

                    switch (parseState)
                    {
                        case JSEscapeParseState.None:
                        {
                            // Only a backslash can begin a sequence; every other character is
                            // skipped while in the None state.
                            if (currChar == '\\')
                            {
                                startIndex = i;
                                parseState = JSEscapeParseState.SlashFound;
                            }

                            break;
                        }

                        // After the backslash, 'u' selects the two Unicode forms and 'x' selects
                        // the two-digit hexadecimal form. Any other character abandons the
                        // candidate, so "\n" or "\\" never match.
                        case JSEscapeParseState.SlashFound:
                        {
                            switch (currChar)
                            {
                                case 'u':
                                {
                                    parseState = JSEscapeParseState.UFound;
                                    break;
                                }

                                case 'x':
                                {
                                    parseState = JSEscapeParseState.XFound;
                                    break;
                                }

                                default:
                                {
                                    parseState = JSEscapeParseState.None;
                                    break;
                                }
                            }

                            break;
                        }

                        case JSEscapeParseState.UFound:
                        {
                            switch (currChar)
                            {
                                case '0':
                                {
                                    parseState = JSEscapeParseState.LongFirstZero;
                                    break;
                                }

                                case '{':
                                {
                                    parseState = JSEscapeParseState.OpenCurly;
                                    break;
                                }

                                default:
                                {
                                    parseState = JSEscapeParseState.None;
                                    break;
                                }
                            }

                            break;
                        }

                        case JSEscapeParseState.LongFirstZero:
                        {
                            if (currChar == '0')
                            {
                                parseState = JSEscapeParseState.LongSecondZero;
                            }
                            else
                            {
                                parseState = JSEscapeParseState.None;
                                break;
                            }

                            break;
                        }

                        // The third digit must be 6 or 7, the high nibble of every lowercase
                        // letter (0x61 to 0x6F and 0x70 to 0x7A).
                        case JSEscapeParseState.LongSecondZero:
                        {
                            switch (currChar)
                            {
                                case '6':
                                {
                                    parseState = JSEscapeParseState.LongSixFound;
                                    break;
                                }

                                case '7':
                                {
                                    parseState = JSEscapeParseState.LongSevenFound;
                                    break;
                                }

                                default:
                                {
                                    parseState = JSEscapeParseState.None;
                                    break;
                                }
                            }

                            break;
                        }

                        case JSEscapeParseState.OpenCurly:
                        {
                            switch (currChar)
                            {
                                case '0':
                                {
                                    parseState = JSEscapeParseState.OpenCurlyLeadingZero;
                                    break;
                                }

                                case '6':
                                {
                                    parseState = JSEscapeParseState.UnicodeSixFound;
                                    break;
                                }

                                case '7':
                                {
                                    parseState = JSEscapeParseState.UnicodeSevenFound;
                                    break;
                                }

                                default:
                                {
                                    parseState = JSEscapeParseState.None;
                                    break;
                                }
                            }

                            break;
                        }

                        case JSEscapeParseState.OpenCurlyLeadingZero:
                        {
                            switch (currChar)
                            {
                                case '0':
                                {
                                    parseState = JSEscapeParseState.OpenCurlyLeadingZero;
                                    break;
                                }

                                case '6':
                                {
                                    parseState = JSEscapeParseState.UnicodeSixFound;
                                    break;
                                }

                                case '7':
                                {
                                    parseState = JSEscapeParseState.UnicodeSevenFound;
                                    break;
                                }

                                default:
                                {
                                    parseState = JSEscapeParseState.None;
                                    break;
                                }
                            }

                            break;
                        }

                        // The braced form needs the second digit next. This state and
                        // UnicodeSevenFound both lead to UnicodeBothDigits, which then waits for
                        // the closing brace.
                        case JSEscapeParseState.UnicodeSixFound:
                        {
                            if (IsCharacterValidForSix(currChar))
                            {
                                parseState = JSEscapeParseState.UnicodeBothDigits;
                            }
                            else
                            {
                                parseState = JSEscapeParseState.None;
                                break;
                            }

                            break;
                        }

                        case JSEscapeParseState.UnicodeSevenFound:
                        {
                            if (IsCharacterValidForSeven(currChar))
                            {
                                parseState = JSEscapeParseState.UnicodeBothDigits;
                            }
                            else
                            {
                                parseState = JSEscapeParseState.None;
                                break;
                            }

                            break;
                        }

                        case JSEscapeParseState.UnicodeBothDigits:
                        {
                            if (currChar == '}')
                            {
                                return startIndex;
                            }
                            else
                            {
                                parseState = JSEscapeParseState.None;
                                break;
                            }
                        }

                        case JSEscapeParseState.LongSixFound:
                        {
                            if (IsCharacterValidForSix(currChar))
                            {
                                return startIndex;
                            }
                            else
                            {
                                parseState = JSEscapeParseState.None;
                                break;
                            }
                        }

                        case JSEscapeParseState.LongSevenFound:
                        {
                            if (IsCharacterValidForSeven(currChar))
                            {
                                return startIndex;
                            }
                            else
                            {
                                break;
                            }
                        }

                        // After "\x" only a 6 or 7 can start a letter, so "\x41" (an uppercase
                        // letter) is not treated as an escape.
                        case JSEscapeParseState.XFound:
                        {
                            switch (currChar)
                            {
                                case '6':
                                {
                                    parseState = JSEscapeParseState.HexSixFound;
                                    break;
                                }

                                case '7':
                                {
                                    parseState = JSEscapeParseState.HexSevenFound;
                                    break;
                                }

                                default:
                                {
                                    parseState = JSEscapeParseState.None;
                                    break;
                                }
                            }

                            break;
                        }

                        // Two hex digits complete the \x form. For example, "\x6f" returns the
                        // backslash index without looking further.
                        case JSEscapeParseState.HexSixFound:
                        {
                            if (IsCharacterValidForSix(currChar))
                            {
                                return startIndex;
                            }
                            else
                            {
                                parseState = JSEscapeParseState.None;
                                break;
                            }
                        }

                        case JSEscapeParseState.HexSevenFound:
                        {
                            if (IsCharacterValidForSeven(currChar))
                            {
                                return startIndex;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
            }

            // Reached when the string ends, or when no sequence ever completed during the scan.
            return -1;
        }

        /// <summary>
        /// Accepts the low nibble for 0x61 to 0x6F in either case. '0' is excluded because 0x60 is
        /// the backtick, not a letter.
        /// </summary>
        private static bool IsCharacterValidForSix(char c)
        {
            return (c >= '1' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f');
        }

        /// <summary>
        /// Accepts the low nibble for 0x70 to 0x7A. Only A or a are allowed above 9, because 0x7B
        /// onward are punctuation.
        /// </summary>
        private static bool IsCharacterValidForSeven(char c)
        {
            return (c >= '0' && c <= '9') || c == 'A' || c == 'a';
        }

        /// <summary>
        /// This will replace javascript escapes with the appropriate representative character.
        /// 
        /// This is the gist of how this works:
        /// The find method will find the first occurrence of an escape sequence, and this method
        /// will scan from the index onwards looking for escapes. When one is found, it will fully parse
        /// it using an escape state machine. If the escape encodes a letter, we will call GetCharForDigits
        /// which will convert the numeric representation into a character. Invalid escapes are copied
        /// as they are. In all cases, we will continue to parse for escapes until we've reached the end
        /// of the string.
        /// </summary>
        /// <param name="value"> This is the value to convert. </param>
        /// <param name="startIndex"> This is the startIndex we should start scanning at. </param>
        /// <returns> return the decoded value with javascript escapes stripped. </returns>
        private static string ReplaceJavaScriptAlphaEscapes(string value, int startIndex)
        {
            // StartSequence holds the index of the backslash of the pending sequence, so a
            // rejected or unfinished sequence can be copied back from there.
            int startSequence;
            // The braced form must remember its two digits until the closing brace arrives. These
            // initial values are placeholders that are overwritten before any use.
            char firstDigit = '1';
            char secondDigit = '1';

            if (!string.IsNullOrEmpty(value))
            {
                // These guards cover direct calls. ReplaceJavaScriptEscapes only passes an index
                // returned by FindFirstJavaScriptEscape, which is in range.
                if (startIndex.Equals(-1))
                {
                    return value;
                }

                if (startIndex >= value.Length)
                {
                    return value;
                }

                // The found escape is at least four characters ("\x61") and collapses to one
                // letter, so the output is shorter than the input and the initial capacity is
                // never negative for a found index. The builder still grows if more room is
                // needed.
                var sb = new StringBuilder(value.Length - 4);

                char currChar;
                JSEscapeParseState parseState = JSEscapeParseState.None;

                // Everything before the first escape is copied verbatim, because the find pass
                // established that no complete escape starts earlier.
                for (int j = 0; j < startIndex; j++)
                {
                    sb.Append(value[j]);
                }

                // StartIndex is reused as the scan cursor from here on, and startSequence is reset
                // so it is set by the first backslash seen.
                for (startSequence = -1; startIndex < value.Length; startIndex++)
                {
                    currChar = value[startIndex];

                    switch (parseState)
                    {
                        case JSEscapeParseState.None:
                        {
                            // The backslash is held back rather than appended, because it either
                            // disappears into a decoded letter or is restored later by
                            // AppendMissingCharactersDueToInvalidEscape.
                            if (currChar == '\\')
                            {
                                startSequence = startIndex;
                                parseState = JSEscapeParseState.SlashFound;
                                break;
                            }

                            // Characters outside any sequence pass straight through.
                            sb.Append(currChar);
                            break;
                        }

                        case JSEscapeParseState.SlashFound:
                        {
                            switch (currChar)
                            {
                                case 'u':
                                {
                                    parseState = JSEscapeParseState.UFound;
                                    break;
                                }

                                case 'x':
                                {
                                    parseState = JSEscapeParseState.XFound;
                                    break;
                                }

                                default:
                                {
                                    // Rejection copies everything from the held backslash through
                                    // the current character. For example, "\q" is written back as
                                    // "\q", so invalid sequences survive unchanged.
                                    parseState = JSEscapeParseState.None;
                                    AppendMissingCharactersDueToInvalidEscape(value, sb, startSequence, startIndex);
                                    break;
                                }
                            }

                            break;
                        }

                        case JSEscapeParseState.UFound:
                        {
                            switch (currChar)
                            {
                                case '0':
                                {
                                    parseState = JSEscapeParseState.LongFirstZero;
                                    break;
                                }

                                case '{':
                                {
                                    parseState = JSEscapeParseState.OpenCurly;
                                    break;
                                }

                                default:
                                {
                                    parseState = JSEscapeParseState.None;
                                    AppendMissingCharactersDueToInvalidEscape(value, sb, startSequence, startIndex);
                                    break;
                                }
                            }

                            break;
                        }

                        case JSEscapeParseState.LongFirstZero:
                        {
                            if (currChar == '0')
                            {
                                parseState = JSEscapeParseState.LongSecondZero;
                                break;
                            }
                            else
                            {
                                parseState = JSEscapeParseState.None;
                                AppendMissingCharactersDueToInvalidEscape(value, sb, startSequence, startIndex);
                                break;
                            }
                        }

                        case JSEscapeParseState.LongSecondZero:
                        {
                            switch (currChar)
                            {
                                case '6':
                                {
                                    parseState = JSEscapeParseState.LongSixFound;
                                    break;
                                }

                                case '7':
                                {
                                    parseState = JSEscapeParseState.LongSevenFound;
                                    break;
                                }

                                default:
                                {
                                    parseState = JSEscapeParseState.None;
                                    AppendMissingCharactersDueToInvalidEscape(value, sb, startSequence, startIndex);
                                    break;
                                }
                            }

                            break;
                        }

                        // This mirrors the OpenCurly state of the find pass. Leading zeros and the
                        // 6 or 7 nibble continue, and anything else restores the fragment from the
                        // backslash.
                        case JSEscapeParseState.OpenCurly:
                        {
                            switch (currChar)
                            {
                                case '0':
                                {
                                    parseState = JSEscapeParseState.OpenCurlyLeadingZero;
                                    break;
                                }

                                case '6':
                                {
                                    parseState = JSEscapeParseState.UnicodeSixFound;
                                    break;
                                }

                                case '7':
                                {
                                    parseState = JSEscapeParseState.UnicodeSevenFound;
                                    break;
                                }

                                default:
                                {
                                    parseState = JSEscapeParseState.None;
                                    AppendMissingCharactersDueToInvalidEscape(value, sb, startSequence, startIndex);
                                    break;
                                }
                            }

                            break;
                        }

                        case JSEscapeParseState.OpenCurlyLeadingZero:
                        {
                            switch (currChar)
                            {
                                case '0':
                                {
                                    parseState = JSEscapeParseState.OpenCurlyLeadingZero;
                                    break;
                                }

                                case '6':
                                {
                                    parseState = JSEscapeParseState.UnicodeSixFound;
                                    break;
                                }

                                case '7':
                                {
                                    parseState = JSEscapeParseState.UnicodeSevenFound;
                                    break;
                                }

                                default:
                                {
                                    parseState = JSEscapeParseState.None;
                                    AppendMissingCharactersDueToInvalidEscape(value, sb, startSequence, startIndex);
                                    break;
                                }
                            }

                            break;
                        }

                        // The digit is captured instead of emitted, because a braced escape is
                        // valid only once '}' is seen.
                        case JSEscapeParseState.UnicodeSixFound:
                        {
                            bool validHexChar = IsCharacterValidForSix(currChar);

                            if (validHexChar)
                            {
                                firstDigit = '6';
                                secondDigit = currChar;
                                parseState = JSEscapeParseState.UnicodeBothDigits;
                            }
                            else
                            {
                                parseState = JSEscapeParseState.None;
                                AppendMissingCharactersDueToInvalidEscape(value, sb, startSequence, startIndex);
                                break;
                            }

                            break;
                        }

                        case JSEscapeParseState.UnicodeSevenFound:
                        {
                            bool isValid = IsCharacterValidForSeven(currChar);

                            if (isValid)
                            {
                                firstDigit = '7';
                                secondDigit = currChar;
                                parseState = JSEscapeParseState.UnicodeBothDigits;
                            }
                            else
                            {
                                parseState = JSEscapeParseState.None;
                                AppendMissingCharactersDueToInvalidEscape(value, sb, startSequence, startIndex);
                                break;
                            }

                            break;
                        }

                        case JSEscapeParseState.UnicodeBothDigits:
                        {
                            if (currChar == '}')
                            {
                                sb.Append(GetCharForDigits(firstDigit, secondDigit));
                            }
                            else
                            {
                                AppendMissingCharactersDueToInvalidEscape(value, sb, startSequence, startIndex);
                            }

                            parseState = JSEscapeParseState.None;
                            break;
                        }

                        case JSEscapeParseState.LongSixFound:
                        {
                            if (IsCharacterValidForSix(currChar))
                            {
                                sb.Append(GetCharForDigits('6', currChar));
                            }
                            else
                            {
                                AppendMissingCharactersDueToInvalidEscape(value, sb, startSequence, startIndex);
                            }

                            parseState = JSEscapeParseState.None;
                            break;
                        }

                        case JSEscapeParseState.LongSevenFound:
                        {
                            if (IsCharacterValidForSeven(currChar))
                            {
                                sb.Append(GetCharForDigits('7', currChar));
                            }
                            else
                            {
                                AppendMissingCharactersDueToInvalidEscape(value, sb, startSequence, startIndex);
                            }

                            parseState = JSEscapeParseState.None;
                            break;
                        }

                        // This mirrors XFound in the find pass. "\x4" and similar restore "\x4"
                        // and continue after it.
                        case JSEscapeParseState.XFound:
                        {
                            switch (currChar)
                            {
                                case '6':
                                {
                                    parseState = JSEscapeParseState.HexSixFound;
                                    break;
                                }

                                case '7':
                                {
                                    parseState = JSEscapeParseState.HexSevenFound;
                                    break;
                                }

                                default:
                                {
                                    parseState = JSEscapeParseState.None;
                                    AppendMissingCharactersDueToInvalidEscape(value, sb, startSequence, startIndex);
                                    break;
                                }
                            }

                            break;
                        }

                        // For example, "\x6A" gives GetCharForDigits('6','A') = 'j' (0x6A),
                        // replacing all four characters.
                        case JSEscapeParseState.HexSixFound:
                        {
                            bool validHexChar = IsCharacterValidForSix(currChar);

                            if (validHexChar)
                            {
                                sb.Append(GetCharForDigits('6', currChar));
                            }
                            else
                            {
                                AppendMissingCharactersDueToInvalidEscape(value, sb, startSequence, startIndex);
                            }

                            parseState = JSEscapeParseState.None;
                            break;
                        }

                        // For example, "\x7a" gives 'z'. A following character outside 0-9, A or
                        // a, as in "\x7b", leaves the four characters in place.
                        case JSEscapeParseState.HexSevenFound:
                        {
                            bool validHexChar = IsCharacterValidForSeven(currChar);

                            if (validHexChar)
                            {
                                sb.Append(GetCharForDigits('7', currChar));
                            }
                            else
                            {
                                AppendMissingCharactersDueToInvalidEscape(value, sb, startSequence, startIndex);
                            }

                            parseState = JSEscapeParseState.None;
                            break;
                        }
                    }
                }

                // Input that ends mid-sequence, such as "ab\x6", finishes in a non-None state.
                // Without this step the held "\x6" would be dropped, so it is copied from
                // startSequence to the last character.
                if (!parseState.Equals(JSEscapeParseState.None))
                {
                    // This is a special case, if left over not parsed, but scanned, we append.
                    AppendMissingCharactersDueToInvalidEscape(value, sb, startSequence, value.Length - 1);
                }

                // Every character of the input is either copied or replaced by its decoded letter,
                // and every decoded letter is in the range a to z.
                return sb.ToString();
            }

            // Empty or null input is returned as given.
            return value;
        }

        /// <summary>
        /// This will fill in all skipped characters. It appends the characters from index up to and including i.
        /// Value = \$abc%00d99
        /// Index = illegal \
        /// I      = last index to append (the $).
        /// </summary>
        private static void AppendMissingCharactersDueToInvalidEscape(string value, StringBuilder sb, int index, int i)
        {
            // Copies from index up to but not including i, then i itself, so the range is
            // inclusive. When index equals i, exactly one character is appended.
            for (var j = index; j < i; j++)
            {
                sb.Append(value[j]);
            }

            sb.Append(value[i]);
        }

        /// <summary>
        /// This method will convert the escaped digits (either unicode explicit or otherwise) into the letter they encode.
        /// If first digit is 6, 1-9 map to a-i and A-F or a-f map to j-o.
        /// Otherwise (digit 7), 0-9 map to p-y and A or a map to z.
        /// </summary>
        /// <param name="firstDigit"> This is the first digit. Expected is either 6 or 7. </param>
        /// <param name="secondDigit"> This is the second char in hexidecimal and may be any character. </param>
        /// <returns> A character given the digits provided, or '\0' if the escape is invalid. </returns>
        private static char GetCharForDigits(char firstDigit, char secondDigit)
        {
            // A first digit of 6 covers 0x61 to 0x6F, that is 'a' to 'o'.
            if (firstDigit == '6')
            {
                // Lowercase hex digits are matched by their offset from 'a'. For example, 'c'
                // gives difference 2 and returns 'l', the letter at 0x6C. Other characters give
                // offsets outside 0 to 5 and fall through.
                int difference = secondDigit - 'a';
                switch (difference)
                {
                    case 0:  { return 'j'; }
                    case 1:  { return 'k'; }
                    case 2:  { return 'l'; }
                    case 3:  { return 'm'; }
                    case 4:  { return 'n'; }
                    case 5:  { return 'o'; }
                }

                // Uppercase hex and decimal digits are matched directly. For example, '1' gives
                // 'a' (0x61) and 'F' gives 'o' (0x6F).
                switch (secondDigit)
                {
                    case 'A':  { return 'j'; }
                    case 'B':  { return 'k'; }
                    case 'C':  { return 'l'; }
                    case 'D':  { return 'm'; }
                    case 'E':  { return 'n'; }
                    case 'F':  { return 'o'; }
                    case '1':  { return 'a'; }
                    case '2':  { return 'b'; }
                    case '3':  { return 'c'; }
                    case '4':  { return 'd'; }
                    case '5':  { return 'e'; }
                    case '6':  { return 'f'; }
                    case '7':  { return 'g'; }
                    case '8':  { return 'h'; }
                    case '9':  { return 'i'; }
                }
            }
            else
            {
                // Any first digit other than 6 is treated as 7, covering 0x70 to 0x7A. For
                // example, '0' gives 'p' and either case of A gives 'z'.
                switch (secondDigit)
                {
                    case 'A':  { return 'z'; }
                    case 'a':  { return 'z'; }
                    case '0':  { return 'p'; }
                    case '1':  { return 'q'; }
                    case '2':  { return 'r'; }
                    case '3':  { return 's'; }
                    case '4':  { return 't'; }
                    case '5':  { return 'u'; }
                    case '6':  { return 'v'; }
                    case '7':  { return 'w'; }
                    case '8':  { return 'x'; }
                    case '9':  { return 'y'; }
                }
            }

            // Every second digit that IsCharacterValidForSix or IsCharacterValidForSeven accepts
            // has a case above, so callers that check first do not get this value.
            return '\0';
        }
    }
}
