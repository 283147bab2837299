using System.Globalization;
using System.Text;

namespace LanlaTra.Protect.Rules.Xss.Decoding
{
	public static class JavaScriptEscapeUtil
	{
		/// <summary>
		/// These are the characters each parse state waits for. They are compared case-sensitively,
		/// so \U0061 or \X61 is not treated as an escape.
		/// </summary>
		private const char Slash = '\\';
		private const char LowerU = 'u';
		private const char LowerX = 'x';
		private const char Zero = '0';
		private const char Six = '6';
		private const char Seven = '7';
		private const char OpenCurly = '{';
		private const char CloseCurly = '}';

		/// <summary>
		/// Replaces any JavaScript escapes found in the string.
		/// </summary>
		/// <param name="value">The string to parse.</param>
		/// <param name="replaced">True if any escape was decoded and replaced.</param>
		public static string ReplaceJavaScriptEscapes(string value, out bool replaced)
		{
			// Null and empty input come back as they are, with replaced set to false.
			if (string.IsNullOrEmpty(value))
			{
				replaced = false;
				return value;
			}

			//check if there are any characters we need to normalize (ie, because multiple literals could
			//represent the same character)
			if (new StringInfo(value).LengthInTextElements != value.Length)
			{
				// When the count of text elements differs from the char count, as with surrogate
				// pairs or combining marks, the string is converted to Unicode normalization form
				// C. The normalized string is returned even when no escape is found.
				value = value.Normalize();
			}
			
			//first, check if there are any JavaScript escapes in the string at all. If not, just return.
			int firstEscape = FindFirstJavaScriptEscape(value);
			if (firstEscape == -1)
			{
				replaced = false;
				return value;
			}
			//there are, so we must parse the string.
			replaced = true;
			// A complete escape exists, so at least one character will be decoded; that is why
			// replaced is already true.
			return ReplaceJavaScriptAlphaEscapes(value, firstEscape);
		}

		/// <summary>
		/// Returns the index of the backslash that starts the first complete escape, or -1. A
		/// character that breaks a sequence resets the state and is not re-examined as a new start.
		/// So in \\x61 the second backslash ends the first sequence, and no escape is reported.
		/// </summary>
		private static int FindFirstJavaScriptEscape(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return -1;
			}
			
			int startOfEscapeCharacterPosition = -1;
			char c;
			JSEscapeParseState currentState = JSEscapeParseState.None;
			//find the beginning of any javascript escape to decode
			for (int i = 0; i < value.Length; i++)
			{
				c = value[i];
				switch (currentState)
				{
					case JSEscapeParseState.None:
						if (c == Slash)
						{
							// The position is kept so the caller can copy everything before this
							// backslash unchanged.
							startOfEscapeCharacterPosition = i;
							currentState = JSEscapeParseState.SlashFound;
						}
						break;
					case JSEscapeParseState.SlashFound:
						if (c == LowerU)
						{
							currentState = JSEscapeParseState.UFound;
						}
						else if (c == LowerX)
						{
							currentState = JSEscapeParseState.XFound;
						}
						else
						{
							currentState = JSEscapeParseState.None;
						}
						break;
					case JSEscapeParseState.UFound:
						if (c == Zero)
						{
							currentState = JSEscapeParseState.LongFirstZero;
						}
						else if (c == OpenCurly)
						{
							currentState = JSEscapeParseState.OpenCurly;
						}
						else
						{
							currentState = JSEscapeParseState.None;
						}
						break;
					case JSEscapeParseState.LongFirstZero:
						if (c == Zero)
						{
							currentState = JSEscapeParseState.LongSecondZero;
						}
						else
						{
							currentState = JSEscapeParseState.None;
						}
						break;
					case JSEscapeParseState.LongSecondZero:
						if (c == Six)
						{
							currentState = JSEscapeParseState.LongSixFound;
						}
						else if (c == Seven)
						{
							currentState = JSEscapeParseState.LongSevenFound;
						}
						else
						{
							currentState = JSEscapeParseState.None;
						}
						break;
					case JSEscapeParseState.OpenCurly:
						if (c == Six)
						{
							currentState = JSEscapeParseState.UnicodeSixFound;
						}
						else if (c == Seven)
						{
							currentState = JSEscapeParseState.UnicodeSevenFound;
						}
						else
						{
							currentState = JSEscapeParseState.None;
						}
						break;
					case JSEscapeParseState.UnicodeSixFound:
						if (IsCharacterValidForSix(c))
						{
							currentState = JSEscapeParseState.UnicodeBothDigits;
						}
						else
						{
							currentState = JSEscapeParseState.None;
						}
						break;
					case JSEscapeParseState.UnicodeSevenFound:
						if (IsCharacterValidForSeven(c))
						{
							currentState = JSEscapeParseState.UnicodeBothDigits;
						}
						else
						{
							currentState = JSEscapeParseState.None;
						}
						break;
					case JSEscapeParseState.UnicodeBothDigits:
						if (c == CloseCurly)
						{
							return startOfEscapeCharacterPosition;
						}
						currentState = JSEscapeParseState.None;
						break;
					case JSEscapeParseState.LongSixFound:
						if (IsCharacterValidForSix(c))
						{
							return startOfEscapeCharacterPosition;
						}
						currentState = JSEscapeParseState.None;
						break;
					case JSEscapeParseState.LongSevenFound:
						if (IsCharacterValidForSeven(c))
						{
							return startOfEscapeCharacterPosition;
						}
						break;
					case JSEscapeParseState.XFound:
						if (c == Six)
						{
							currentState = JSEscapeParseState.HexSixFound;
						}
						else if (c == Seven)
						{
							currentState = JSEscapeParseState.HexSevenFound;
						}
						else
						{
							currentState = JSEscapeParseState.None;
						}
						break;
					case JSEscapeParseState.HexSixFound:
						if (IsCharacterValidForSix(c))
						{
							return startOfEscapeCharacterPosition;
						}
						currentState = JSEscapeParseState.None;
						break;
					case JSEscapeParseState.HexSevenFound:
						if (IsCharacterValidForSeven(c))
						{
							return startOfEscapeCharacterPosition;
						}
						break;
					default:
						break;
				}
			}

			return -1;
		}

		/// <summary>
		/// Accepts the digit after a 6: 1 to 9, A to F or a to f, which gives 0x61 to 0x6F, the
		/// letters a to o. 0 is excluded because 0x60 is a backtick, not a letter.
		/// </summary>
		private static bool IsCharacterValidForSix(char c)
		{
			//valid second digits are 1-9, A-F and a-f
			if ((c > '0' && c < ':') || (c > '@' && c < 'G') || (c > '`' && c < 'g'))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Accepts the digit after a 7: 0 to 9, A or a, which gives 0x70 to 0x7A, the letters p to
		/// z.
		/// </summary>
		private static bool IsCharacterValidForSeven(char c)
		{
			//valid second digits are 0-9, A and a
			if ((c >= '0' && c < ':') || (c == 'A' || c == 'a'))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Copies value up to startIndex, then runs the escape state machine over the rest. Plain
		/// characters are appended, and a complete escape becomes its single letter. A sequence
		/// that breaks off is appended as written, up to and including the breaking character. For
		/// example, a\x62\x4c becomes ab\x4c, because \x4 fails on the 4.
		/// </summary>
		private static string ReplaceJavaScriptAlphaEscapes(string value, int startIndex)
		{
			if (string.IsNullOrEmpty(value))
			{
				return value;
			}
			
			// These guards serve direct calls; from ReplaceJavaScriptEscapes, startIndex is the
			// index of a backslash inside value.
			if (startIndex == -1 || startIndex >= value.Length)
			{
				return value;
			}
			
			// The shortest escape, \x61, is four characters long, so a string that reached here
			// via ReplaceJavaScriptEscapes has length four or more and the capacity is never
			// negative. The builder grows past it if needed.
			var sb = new StringBuilder(value.Length - 4);
			int startOfEscapeCharacterPosition = -1;
			// These are placeholders only: UnicodeSixFound or UnicodeSevenFound sets both digits
			// before UnicodeBothDigits reads them.
			char firstDigit = '1';
			char secondDigit = '1';
			char c;
			JSEscapeParseState currentState;

			// Text before the first complete escape needs no decoding and is copied as is.
			for (int i = 0; i < startIndex; i++)
			{
				sb.Append(value[i]);
			}
			currentState = JSEscapeParseState.None;

			//find the beginning of any javascript escape to decode, and replace it with the decoded value
			for (int i = startIndex; i < value.Length; i++)
			{
				c = value[i];
				switch (currentState)
				{
					case JSEscapeParseState.None:
						if (c == Slash)
						{
							// The backslash is held back, not appended, until its sequence either
							// completes or fails.
							startOfEscapeCharacterPosition = i;
							currentState = JSEscapeParseState.SlashFound;
							continue;
						}
						sb.Append(c);
						continue;
					case JSEscapeParseState.SlashFound:
						if (c == LowerU)
						{
							currentState = JSEscapeParseState.UFound;
							continue;
						}
						if (c == LowerX)
						{
							currentState = JSEscapeParseState.XFound;
							continue;
						}
						currentState = JSEscapeParseState.None;
						// On failure, everything from the held backslash through the current
						// character is appended as written. The current character is not
						// rescanned, so \xZ stays \xZ.
						AppendMissingCharactersDueToInvalidEscape(value, sb, startOfEscapeCharacterPosition, i);
						continue;
					case JSEscapeParseState.UFound:
						if (c == Zero)
						{
							currentState = JSEscapeParseState.LongFirstZero;
							continue;
						}
						if (c == OpenCurly)
						{
							currentState = JSEscapeParseState.OpenCurly;
							continue;
						}
						currentState = JSEscapeParseState.None;
						AppendMissingCharactersDueToInvalidEscape(value, sb, startOfEscapeCharacterPosition, i);
						continue;
					case JSEscapeParseState.LongFirstZero:
						if (c == Zero)
						{
							currentState = JSEscapeParseState.LongSecondZero;
							continue;
						}
						currentState = JSEscapeParseState.None;
						AppendMissingCharactersDueToInvalidEscape(value, sb, startOfEscapeCharacterPosition, i);
						continue;
					case JSEscapeParseState.LongSecondZero:
						if (c == Six)
						{
							currentState = JSEscapeParseState.LongSixFound;
							continue;
						}
						if (c == Seven)
						{
							currentState = JSEscapeParseState.LongSevenFound;
							continue;
						}
						currentState = JSEscapeParseState.None;
						AppendMissingCharactersDueToInvalidEscape(value, sb, startOfEscapeCharacterPosition, i);
						continue;
					case JSEscapeParseState.OpenCurly:
						if (c == Six)
						{
							currentState = JSEscapeParseState.UnicodeSixFound;
							continue;
						}
						if (c == Seven)
						{
							currentState = JSEscapeParseState.UnicodeSevenFound;
							continue;
						}
						currentState = JSEscapeParseState.None;
						AppendMissingCharactersDueToInvalidEscape(value, sb, startOfEscapeCharacterPosition, i);
						continue;
					case JSEscapeParseState.UnicodeSixFound:
						if (IsCharacterValidForSix(c))
						{
							secondDigit = c;
							// The leading digit is stored because the letter can only be produced
							// after the closing brace has been seen.
							firstDigit = Six;
							currentState = JSEscapeParseState.UnicodeBothDigits;
							continue;
						}
						currentState = JSEscapeParseState.None;
						AppendMissingCharactersDueToInvalidEscape(value, sb, startOfEscapeCharacterPosition, i);
						continue;
					case JSEscapeParseState.UnicodeSevenFound:
						if (IsCharacterValidForSeven(c))
						{
							secondDigit = c;
							firstDigit = Seven;
							currentState = JSEscapeParseState.UnicodeBothDigits;
							continue;
						}
						currentState = JSEscapeParseState.None;
						AppendMissingCharactersDueToInvalidEscape(value, sb, startOfEscapeCharacterPosition, i);
						continue;
					case JSEscapeParseState.UnicodeBothDigits:
						if (c == CloseCurly)
						{
							sb.Append(GetCharForDigits(firstDigit, secondDigit));
						}
						else
						{
							AppendMissingCharactersDueToInvalidEscape(value, sb, startOfEscapeCharacterPosition, i);
						}
						currentState = JSEscapeParseState.None;
						continue;
					case JSEscapeParseState.LongSixFound:
						if (IsCharacterValidForSix(c))
						{
							sb.Append(GetCharForDigits(Six, c));
						}
						else
						{
							AppendMissingCharactersDueToInvalidEscape(value, sb, startOfEscapeCharacterPosition, i);
						}
						currentState = JSEscapeParseState.None;
						continue;
					case JSEscapeParseState.LongSevenFound:
						if (IsCharacterValidForSeven(c))
						{
							sb.Append(GetCharForDigits(Seven, c));
						}
						else
						{
							AppendMissingCharactersDueToInvalidEscape(value, sb, startOfEscapeCharacterPosition, i);
						}
						currentState = JSEscapeParseState.None;
						continue;
					case JSEscapeParseState.XFound:
						if (c == Six)
						{
							currentState = JSEscapeParseState.HexSixFound;
							continue;
						}
						if (c == Seven)
						{
							currentState = JSEscapeParseState.HexSevenFound;
							continue;
						}
						currentState = JSEscapeParseState.None;
						AppendMissingCharactersDueToInvalidEscape(value, sb, startOfEscapeCharacterPosition, i);
						continue;
					case JSEscapeParseState.HexSixFound:
						if (IsCharacterValidForSix(c))
						{
							//add the char represented
							sb.Append(GetCharForDigits(Six, c));
						}
						else
						{
							AppendMissingCharactersDueToInvalidEscape(value, sb, startOfEscapeCharacterPosition, i);
						}
						currentState = JSEscapeParseState.None;
						continue;
					case JSEscapeParseState.HexSevenFound:
						if (IsCharacterValidForSeven(c))
						{
							//add the char represented
							sb.Append(GetCharForDigits(Seven, c));
						}
						else
						{
							AppendMissingCharactersDueToInvalidEscape(value, sb, startOfEscapeCharacterPosition, i);
						}
						currentState = JSEscapeParseState.None;
						continue;
					default:
						continue;
				}
			}
			//case where string ends in the middle of a potential attack sequence (eg, ...\u006)
			if (currentState != JSEscapeParseState.None)
			{
				AppendMissingCharactersDueToInvalidEscape(value, sb, startOfEscapeCharacterPosition, value.Length - 1);
			}

			return sb.ToString();
		}

		/// <summary>
		/// Appends value from index up to and including i. index is the held backslash, so this
		/// restores the withheld prefix together with the character that broke it.
		/// </summary>
		private static void AppendMissingCharactersDueToInvalidEscape(string value, StringBuilder sb,
			int index, int i)
		{
			for (int j = index; j < i; j++)
			{
				sb.Append(value[j]);
			}
			sb.Append(value[i]);
		}
		
		/// <summary>
		/// Maps 6 plus a digit to a through o, and 7 plus a digit to p through z, treating upper
		/// and lower case hex letters alike. For example, \x6c and \x6C both give l, and \x7a gives
		/// z.
		/// </summary>
		private static char GetCharForDigits(char firstDigit, char secondDigit)
		{
			if (firstDigit == Six)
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
				// Any first digit other than 6 is handled as 7, since callers pass only those two.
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
