/*
 * Decodes a small fixed set of named HTML entities in one left-to-right pass. Decode finds each
 * span from an '&' to the next ';', copies the text between spans unchanged, and passes the name
 * inside a span to ReplaceEntity. ReplaceEntity either appends the decoded character to the shared
 * StringBuilder or reports no match, and then Decode copies the span as it stands. Numeric
 * references such as "&#60;" are not decoded, because '#' starts none of the accepted names.
 */
namespace LanlaTra.Product.Protect.Rules.Xss.Decoding
{
using System;
using System.Text;

public class Html5EntityDecoder
{
	/// <summary>
	/// Returns the input with the known entities replaced and sets decoded when at least one was
	/// replaced. When nothing is replaced, the original string instance is returned rather than the
	/// builder's copy. Strings shorter than 4, and strings with no ';' after their first '&amp;',
	/// return at once. Example: "a&amp;lt;b" gives i = 1, length = 4 and the name "lt" of length 2,
	/// so sb receives "a", then '&lt;', then the tail "b", producing "a&lt;b".
	/// </summary>
	public string Decode(string value, out bool decoded)
    {
        decoded = false;
        // only decode if there is an ampersand and a semi-colon present - this avoids
        // some unnecessary processing when the vector is unlikely to contain entities
        if (value.Length < 4)
            return value;

        int i = value.IndexOf('&');
        if (i == -1)
            return value;
        // need: & ... ; - that's 2 chars minimum
        if (i + 1 > value.Length)
            return value;
        // Despite its name, length holds the index of the ';' that closes the current span, not a
        // count.
        int length = value.IndexOf(';', i);
        if (length == -1)
            return value;
        // Moving i to the last '&' before that ';' makes "&&lt;" treat only "&lt;" as the entity;
        // the earlier '&' lands in the copied prefix.
        i = value.LastIndexOf('&', length);

        // The input length is enough capacity because copied spans keep their size and every
        // replacement turns a span of at least three characters into one.
        StringBuilder sb = new StringBuilder(value.Length);
        for (int k = 0; k < i; k++)
        {
            sb.Append(value[k]);
        }

        // j is the index of '&'
        int j = i;
        // Each pass handles one '&'…';' span and then seeks the next one. When a pass ends, j is
        // the first index not yet written to sb, and the final copy loop depends on that.
        while (true)
        {
            if (i + 1 > value.Length)
                break;
            j = i + 1;
            // nl is the name length between '&' and ';'; for "&lt;" it is 2. Names of 8 or more
            // characters are copied verbatim.
            int nl = length - j;
            // An empty name, as in "&;", gives nl = 0, so the span is copied as it stands without
            // calling ReplaceEntity.
            if (nl > 0 && nl < 8 && ReplaceEntity(value, j, nl, sb))
            {
                decoded = true;
                // Skips past the ';' so the entity's source text is not copied as well.
                j = length + 1;
            }
            else
            {
                // On no match, the whole span from '&' through ';' is copied unchanged, which
                // leaves j just past the ';'.
                j = i;
                while (j < length + 1)
                {
                    sb.Append(value[j]);
                    ++j;
                }
            }

            // The search starts at j, so an '&' inside an already handled span is never revisited.
            i = value.IndexOf('&', j);
            if (i == -1)
                break;
            // last is the first index after the previous span. Text from there up to the new '&'
            // is copied below so that nothing between spans is lost. When the new '&' sits right
            // after the previous ';', nothing lies between them and the copy is skipped.
            int last = length + 1;
            length = value.IndexOf(';', i);
            // With no further ';', the loop ends and the final copy writes everything from j,
            // including any unmatched '&'.
            if (length == -1)
                break;
            i = value.LastIndexOf('&', length);
            if (i == last || last >= value.Length)
                continue;
            for (int k = last; k < i; k++)
            {
                sb.Append(value[k]);
            }
        }

        // Appends whatever follows the last handled span.
        while (j < value.Length)
        {
            sb.Append(value[j]);
            ++j;
        }

        // Returning value when nothing was replaced lets callers keep the same instance and skip
        // the builder's allocation result.
        return decoded ? sb.ToString() : value;
    }
	
	/// <summary>
	/// Replaces a small set of named HTML 5 entities, appending the decoded character to the builder.
	/// Returns whether a replacement was appended.
	/// </summary>
	private bool ReplaceEntity(string value, int i, int length, StringBuilder sb) 
	{
        // record the length of sb
        int startSize = sb.Length;
        
        // value[i + 1] is always in range: for a one-character name it is the ';', and that length
        // falls to the default case.
        char first = value[i];
        char second = value[i + 1];
        // Only all-lower or all-upper forms are accepted for lt, gt, amp and quot; other names
        // must match case exactly, so "&Lt;" stays as it is.
        switch (length) 
        {
            // Some names map to the same character, for example lsqb and lbrack both give '['. A
            // name of a handled length that matches none of the cases appends nothing.
            case 2:
                if ((first == 'l' && second == 't')
                    || (first == 'L' && second == 'T'))
                    sb.Append('<');
                else if ((first == 'g' && second == 't')
                         || (first == 'G' && second == 'T'))
                    sb.Append('>');
                break;
            case 3:
                {
                    char three = value[i + 2];
                    if ((first == 'a' && second == 'm' && three == 'p')
                        || (first == 'A' && second == 'M' && three == 'P'))
                        sb.Append('&');
                    else if (first == 'T' && second == 'a' && three == 'b')
                        sb.Append('\t');
                    else if (first == 'n' && second == 'u' && three == 'm')
                        sb.Append('#');
                }
                break;
            case 4:
                {
                    char three = value[i + 2];
                    char four = value[i + 3];
                    if ((first == 'q' && second == 'u' && three == 'o' && four == 't')
                        || (first == 'Q' && second == 'U' && three == 'O' && four == 'T'))
                        sb.Append('"');
                    else if (first == 'a' && second == 'p' && three == 'o' && four == 's')
                        sb.Append('\'');
                    else if (first == 'l' && second == 'p' && three == 'a' && four == 'r')
                        sb.Append('(');
                    else if (first == 'r' && second == 'p' && three == 'a' && four == 'r')
                        sb.Append(')');
                    else if (first == 'p' && second == 'l' && three == 'u' && four == 's')
                        sb.Append('+');
                    else if (first == 's' && second == 'e' && three == 'm' && four == 'i')
                        sb.Append(';');
                    else if (first == 'l' && second == 's' && three == 'q' && four == 'b')
                        sb.Append('[');
                    else if (first == 'r' && second == 's' && three == 'q' && four == 'b')
                        sb.Append(']');
                    else if (first == 'l' && second == 'c' && three == 'u' && four == 'b')
                        sb.Append('{');
                    else if (first == 'r' && second == 'c' && three == 'u' && four == 'b')
                        sb.Append('}');
                }
                break;
            case 5:
                {
                    char three = value[i + 2];
                    char four = value[i + 3];
                    char five = value[i + 4];
                    if (first == 'c' && second == 'o' && three == 'm' && four == 'm' && five == 'a')
                        sb.Append(',');
                    else if (first == 'c' && second == 'o' && three == 'l' && four == 'o' && five == 'n')
                        sb.Append(':');
                }
                break;
            case 6:
                {
                    char three = value[i + 2];
                    char four = value[i + 3];
                    char five = value[i + 4];
                    char six = value[i + 5];
                    if (first == 'p' && second == 'e' && three == 'r' && four == 'i' && five == 'o' && six == 'd')
                        sb.Append('.');
                    else if (first == 'l' && second == 'b' && three == 'r' && four == 'a' && five == 'c' && six == 'k')
                        sb.Append('[');
                    else if (first == 'r' && second == 'b' && three == 'r' && four == 'a' && five == 'c' && six == 'k')
                        sb.Append(']');
                    else if (first == 'e' && second == 'q' && three == 'u' && four == 'a' && five == 'l' && six == 's')
                        sb.Append('=');
                    else if (first == 'l' && second == 'b' && three == 'r' && four == 'a' && five == 'c' && six == 'e')
                        sb.Append('{');
                    else if (first == 'r' && second == 'b' && three == 'r' && four == 'a' && five == 'c' && six == 'e')
                        sb.Append('}');
                }
                break;
            case 7:
                {
                    char three = value[i + 2];
                    char four = value[i + 3];
                    char five = value[i + 4];
                    char six = value[i + 5];
                    char seven = value[i + 6];
                    if (first == 'p' && second == 'e' && three == 'r' && four == 'c' && five == 'e' && six == 'n' && seven == 't')
                        sb.Append('%');
                }
                break;
            default:
                return false;
        }

        // Comparing sizes turns "nothing appended" into false, so Decode then copies the original
        // text of an unknown name.
        return startSize != sb.Length;
	}
}
}
