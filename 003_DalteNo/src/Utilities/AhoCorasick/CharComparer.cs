/*
 * Character equality comparers for the trie's child dictionaries, in ordinal and culture-aware
 * forms, each with or without case. The ordinal comparers convert both characters to upper case
 * with invariant rules. The culture comparers compare the two one-character strings through the
 * culture's CompareInfo. The ordinal and invariant instances are cached singletons. The
 * current-culture properties and Create build a new comparer on every access, fixed to the culture
 * current at that moment.
 */
using System.Collections.Generic;
using System.Globalization;

namespace DalteNo.Utilities.AhoCorasick
{
	public abstract class CharComparer : EqualityComparer<char>
	{
		private static readonly CharComparer _ordinalIgnoreCase = new OrdinalCharComparer(ignoreCase: true);

		private static readonly CharComparer _ordinal = new OrdinalCharComparer(ignoreCase: false);

		private static readonly CharComparer _invariantCultureIgnoreCase =
			new CultureCharComparer(CultureInfo.InvariantCulture, ignoreCase: true);

		private static readonly CharComparer _invariantCulture =
			new CultureCharComparer(CultureInfo.InvariantCulture, ignoreCase: false);

		public static CharComparer OrdinalIgnoreCase { get { return _ordinalIgnoreCase; } }
		public static CharComparer Ordinal { get { return _ordinal; } }
		public static CharComparer InvariantCultureIgnoreCase { get { return _invariantCultureIgnoreCase; } }
		public static CharComparer InvariantCulture { get { return _invariantCulture; } }
		/// <summary>
		/// The culture is read when the property is read, so a later change to CurrentCulture needs
		/// a fresh comparer.
		/// </summary>
		public static CharComparer CurrentCulture { get { return new CultureCharComparer(CultureInfo.CurrentCulture); } }
		public static CharComparer CurrentCultureIgnoreCase { get { return new CultureCharComparer(CultureInfo.CurrentCulture, ignoreCase: true); } }
		public static CharComparer Create(CultureInfo cultureInfo, bool ignoreCase) => new CultureCharComparer(cultureInfo, ignoreCase);
	}

	internal class CultureCharComparer : CharComparer
	{
		private readonly CompareInfo _compareInfo;
		private readonly bool _ignoreCase;

		public CultureCharComparer(CultureInfo cultureInfo, bool ignoreCase = false)
		{
			_compareInfo = cultureInfo.CompareInfo;
			_ignoreCase = ignoreCase;
		}

		#region Overrides of CharComparer

		/// <summary>
		/// Equals and GetHashCode use the same CompareOptions, so characters that compare equal
		/// also hash alike, as dictionary keys require.
		/// </summary>
		public override bool Equals(char x, char y) =>
			_compareInfo.Compare(x.ToString(), y.ToString(), _ignoreCase ? CompareOptions.IgnoreCase : CompareOptions.None) == 0;

		public override int GetHashCode(char obj) =>
			_compareInfo.GetHashCode(obj.ToString(), _ignoreCase ? CompareOptions.IgnoreCase : CompareOptions.None);

		#endregion Overrides of CharComparer
	}

	internal class OrdinalCharComparer : CharComparer
	{
		private readonly bool _ignoreCase;

		public OrdinalCharComparer(bool ignoreCase = false) => _ignoreCase = ignoreCase;

		#region Overrides of CharComparer

		/// <summary>
		/// With ignoreCase, 'a' and 'A' both become 'A' and match; without it, only identical chars
		/// match.
		/// </summary>
		public override bool Equals(char x, char y) => !_ignoreCase ? x.Equals(y) : (char.ToUpperInvariant(x).Equals(char.ToUpperInvariant(y)));

		/// <summary>
		/// The char is widened to int as its own hash; when ignoring case, 'a' and 'A' both hash to
		/// 65.
		/// </summary>
		public override int GetHashCode(char obj) => !_ignoreCase ? obj : char.ToUpperInvariant(obj);

		#endregion Overrides of CharComparer
	}
}
