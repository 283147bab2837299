/*
 * Scores how suspicious the targets of anchor href and image src attributes in a string are, on a
 * scale from 0 to 3. ImpactOf runs the link pattern first and returns 3 at once when a link
 * reaches that score. Otherwise it also runs the image pattern and keeps the higher of the two
 * results. Each matched target goes through CalculateTargetSuspiciousScore, which strips
 * whitespace and then checks the scheme, character entities, percent escapes and numeric hosts.
 */
using System;
using System.Text.RegularExpressions;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
	public class LinkAndSrcTargetSearcher : CustomSearcher
	{
		/// <summary>
		/// The lazy prefix and target stop at the first href or src and the first '&gt;' after it,
		/// so every tag's target is matched and scored, not only the last one.
		/// </summary>
		private static readonly Regex LinkTargetPattern = new Regex("<a.*?href\\s*=\"?(?<target>.+?)\"?\\s*>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
		private static readonly Regex ImgSrcPattern = new Regex("<img.*?src\\s*=\"?(?<target>.+?)\"?\\s*>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
		private static readonly Regex _urlEncodedPattern = new Regex("%(6|7)(\\d|(A|B|C|D|E|F))", RegexOptions.Compiled);
		private static readonly Regex _htmlEncodedPattern = new Regex("&#\\d{2,4};?", RegexOptions.Compiled);
		private static readonly Regex _htmlHexEncodedPattern = new Regex("&#x[\\dA-Fa-f]{2,4};?", RegexOptions.Compiled);
		private static readonly Regex _ipAddressPattern = new Regex("(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\\.(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)", RegexOptions.Compiled);
		private static readonly Regex _numericAddress = new Regex("http://\\d+", RegexOptions.Compiled);
		private static readonly Regex _whitespace = new Regex("\\s", RegexOptions.Compiled);

		public LinkAndSrcTargetSearcher() : base("CS-TARGET-01") {
		}

		/// <summary>
		/// The result is always between 0 and 3, because each helper returns 3 as soon as any
		/// target scores 3 or more. A link score of 3 skips the image scan entirely.
		/// </summary>
		public override int ImpactOf(string value, System.Threading.CancellationToken cancellationToken)
		{
			int retVal = 0;
			int linkScore = GetImpactOfLinks(value);
			if (linkScore >= 3)
			{
				return 3;
			}
			if (linkScore > retVal)
			{
				retVal = linkScore;
			}

			int srcScore = GetImpactOfSrc(value);
			if (srcScore > retVal)
			{
				retVal = srcScore;
			}

			return retVal;
		}

		private int GetImpactOfSrc(string value)
		{
			int retVal = 0;
			MatchCollection matches = ImgSrcPattern.Matches(value);
			for (int i = 0; i < matches.Count; i++)
			{
				Match match = matches[i];
				if (match.Groups.Count > 1)
				{
					// Group 1 is the named target group, because it is the only capture group in
					// either tag pattern.
					Group group = match.Groups[1];
					if (group != null)
					{
						int target = CalculateTargetSuspiciousScore(group.Value);
						if (target >= 3)
						{
							return 3;
						}
						if (target > retVal)
						{
							retVal = target;
						}
					}
				}
			}
			return retVal;
		}

		private int GetImpactOfLinks(string value)
		{
			int retVal = 0;
			MatchCollection matches = LinkTargetPattern.Matches(value);
			for (int i = 0; i < matches.Count; i++)
			{
				Match match = matches[i];
				if (match.Groups.Count > 1)
				{
					Group group = match.Groups[1];
					if (group != null)
					{
						int target = CalculateTargetSuspiciousScore(group.Value);
						if (target >= 3)
						{
							return 3;
						}
						if (target > retVal)
						{
							retVal = target;
						}
					}
				}
			}
			return retVal;
		}

		private static int CalculateTargetSuspiciousScore(string target) {
			if (String.IsNullOrEmpty(target))
			{
				return 0;
			}
			// Whitespace and a leading single quote are stripped first, so "java script:" or a
			// tab inside the scheme still matches the prefix checks.
			target = _whitespace.Replace(target, String.Empty).TrimStart('\'');
			if (target.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
				 target.StartsWith("javascript", StringComparison.OrdinalIgnoreCase) ||
				 target.StartsWith("livescript", StringComparison.OrdinalIgnoreCase))
			{
				return 3;
			}

			if (_htmlEncodedPattern.IsMatch(target) || _htmlHexEncodedPattern.IsMatch(target))
			{
				return 3;
			}

			int suspiciousScore = 0;
			if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
			{
				suspiciousScore++;
			}

			// This pattern is case-sensitive, so only uppercase hex letters are counted: %6A
			// counts but %6a does not.
			if (_urlEncodedPattern.Matches(target).Count > 4)
			{
				suspiciousScore += 2;
			}
			if (_ipAddressPattern.IsMatch(target))
			{
				suspiciousScore += 2;
			}
			else if (_numericAddress.IsMatch(target))
			{
				suspiciousScore += 2;
			}
			return suspiciousScore;
		}
	}
}
