using System.Text;

namespace LanlaTra.Protect.Rules.Xss.Decoding
{
	/// <summary>
	/// Decodes a small set of named HTML5 entities that are useful for building attack strings.
	/// </summary>
	public class Html5EntityDecoder
	{
		/// <summary>
		/// Replaces any known named entities found in the string.
		/// </summary>
		/// <param name="value">The string to parse.</param>
		/// <param name="decoded">True if any entity was decoded and replaced.</param>
		public string Decode(string value, out bool decoded)
		{
			// Shorter than four characters cannot hold an ampersand, a name of two or more letters
			// and a semicolon, so nothing is scanned.
			decoded = false;
			if (value.Length < 4)
			{
				return value;
			}

			int ampersandIndex = value.IndexOf('&');
			if (ampersandIndex == -1)
			{
				return value;
			}

			if (ampersandIndex + 1 > value.Length)
			{
				return value;
			}

			// The semicolon is searched only after the first ampersand; a string with no semicolon
			// after it is returned unchanged.
			int semicolonIndex = value.IndexOf(';', ampersandIndex);
			if (semicolonIndex == -1)
			{
				return value;
			}

			ampersandIndex = value.LastIndexOf('&', semicolonIndex);

			var sb = new StringBuilder(value.Length);
			for (int i = 0; i < ampersandIndex; i++)
			{
				sb.Append(value[i]);
			}

			int position = ampersandIndex;
			while (ampersandIndex + 1 <= value.Length)
			{
				position = ampersandIndex + 1;
				int entityLength = semicolonIndex - position;
				// Names of one to seven characters are looked up, which covers every name in the
				// table; longer spans are copied as text.
				if (entityLength > 0 && entityLength < 8 && ReplaceEntity(value, position, entityLength, sb))
				{
					decoded = true;
					position = semicolonIndex + 1;
				}
				else
				{
					//not a known entity, so keep its text from the ampersand up to and including the semicolon
					position = ampersandIndex;
					while (position <= semicolonIndex)
					{
						sb.Append(value[position]);
						position++;
					}
				}

				// Scanning resumes after the last character consumed, so a decoded ampersand is
				// never read again as the start of another entity.
				ampersandIndex = value.IndexOf('&', position);
				if (ampersandIndex == -1)
				{
					break;
				}

				int afterEntity = semicolonIndex + 1;
				semicolonIndex = value.IndexOf(';', ampersandIndex);
				if (semicolonIndex == -1)
				{
					break;
				}

				ampersandIndex = value.LastIndexOf('&', semicolonIndex);

				//copy the text between the previous entity and the next one
				if (ampersandIndex != afterEntity && afterEntity < value.Length)
				{
					for (int i = afterEntity; i < ampersandIndex; i++)
					{
						sb.Append(value[i]);
					}
				}
			}

			// Copies whatever follows the last entity or ampersand to the end of the string.
			while (position < value.Length)
			{
				sb.Append(value[position]);
				position++;
			}

			// When no entity matched the original string is returned and the builder is dropped.
			if (!decoded)
			{
				return value;
			}

			return sb.ToString();
		}

		/// <summary>
		/// Matching is case sensitive; only the upper and lower case spellings listed are
		/// recognized.
		/// </summary>
		private bool ReplaceEntity(string value, int i, int length, StringBuilder sb)
		{
			char replacement;
			switch (value.Substring(i, length))
			{
				case "lt":
				case "LT":
					replacement = '<';
					break;
				case "gt":
				case "GT":
					replacement = '>';
					break;
				case "amp":
				case "AMP":
					replacement = '&';
					break;
				case "Tab":
					replacement = '\t';
					break;
				case "num":
					replacement = '#';
					break;
				case "quot":
				case "QUOT":
					replacement = '"';
					break;
				case "apos":
					replacement = '\'';
					break;
				case "lpar":
					replacement = '(';
					break;
				case "rpar":
					replacement = ')';
					break;
				case "plus":
					replacement = '+';
					break;
				case "semi":
					replacement = ';';
					break;
				case "lsqb":
				case "lbrack":
					replacement = '[';
					break;
				case "rsqb":
				case "rbrack":
					replacement = ']';
					break;
				case "lcub":
				case "lbrace":
					replacement = '{';
					break;
				case "rcub":
				case "rbrace":
					replacement = '}';
					break;
				case "comma":
					replacement = ',';
					break;
				case "colon":
					replacement = ':';
					break;
				case "period":
					replacement = '.';
					break;
				case "equals":
					replacement = '=';
					break;
				case "percent":
					replacement = '%';
					break;
				default:
					return false;
			}

			sb.Append(replacement);
			return true;
		}
	}
}
