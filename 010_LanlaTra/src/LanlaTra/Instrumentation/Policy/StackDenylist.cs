using System;
using System.Collections.Generic;
using System.Xml;
namespace LanlaTra.Instrumentation.Policy
{

	/// <summary>
	/// An entry in the Stack Denylist which represents a possible match for an existing Stack.
	/// A match against the stack will match if both:
	/// * <see cref="RangeFromTopFrame"/> will search for the entire <see cref="StackFrameSignature"/> in the top N stack frames.
	/// * <see cref="StackFrameSignature"/> matches the full prefix <b>some frame</b> on the existing stack, up to the length of <see cref="StackFrameSignature"/>.
	/// </summary>
	public readonly struct StackDenyEntry
	{
		/// <summary>
		/// A null RangeFromTopFrame means every frame is searched.
		/// </summary>
		public readonly int? RangeFromTopFrame;
		public readonly string StackFrameSignature;

		public StackDenyEntry(int? rangeFromTopFrame, string stackFrameSignature)
		{
			RangeFromTopFrame = rangeFromTopFrame;
			StackFrameSignature = stackFrameSignature;
		}
	}

	/// <summary>
	/// The Stack Denylist is a mechanism for attaching a custom set of denials associated with a policy rule.
	/// This uses the full set of method signatures on the current stack to match against the Denylist, and if a match is found,
	/// the associated rule is denied from firing (considered "Optional").
	/// """Optional""" rules fire when necessary, and do not fire if they are not deemed necessary by other rules.
	/// <para></para>
	/// An example of usage:
	/// <para></para>
	/// <code>
	///	&lt;rule id="effect-sql-query"&gt;
	///		&lt;stack-blacklist&gt;
	///			&lt;entry rangeFromTopFrame="3"&gt;Spring.Core.Log( ... System.Data.Common.DbCommand)&lt;/entry&gt;
	///		&lt;/stack-blacklist&gt;
	///		&lt;pattern&gt;
	///			&lt;event operator="AllOf" position="function" order="Unordered"&gt;
	///				&lt;function signature="QueryMethod"/&gt;
	///			&lt;/event&gt;
	///			&lt;event operator="OneOf" position="parameter" order="Unordered"&gt;
	///				&lt;parameter control="sql-string"/&gt;
	///			&lt;/event&gt;
	///		&lt;/pattern&gt;
	///	&lt;/rule&gt;
	/// </code>
	/// </summary>
	public class StackDenylist
	{
		public static StackDenylist EmptyStackDenyList { get; } = new StackDenylist();

		/// <summary>
		/// This is never null in practice, because the constructor replaces a null array with an
		/// empty one.
		/// </summary>
		public int Length => DenyListEntries?.Count ?? 0;

		public StackDenylist(StackDenyEntry[] denyList = null)
		{
			// Callers should not mutate the array after passing it in; it is stored without
			// copying.
			DenyListEntries = denyList ?? Array.Empty<StackDenyEntry>();
		}

		public readonly IReadOnlyList<StackDenyEntry> DenyListEntries;

		/// <param name="stack">
		/// The stack of all frames.
		/// </param>
		/// <returns>true if this StackDenylist matches the stack; false if not.</returns>
		public bool Matches(IReadOnlyList<string> stack)
		{
			// This cannot be true via the constructor, but it is kept as a guard.
			if (DenyListEntries is null)
			{
				return false;
			}

			if (stack is null || stack.Count == 0)
			{
				return false;
			}

			int i = 0,
				max = 0;

			// iterate on denyList entries
			for (; i < DenyListEntries.Count; i++)
			{
				StackDenyEntry currEntry = DenyListEntries[i];
				// The range is capped at the stack depth. For example, a range of 3 on a 10-frame
				// stack checks frames 0, 1 and 2, while on a 2-frame stack it checks only 0 and 1.
				// A range of zero or below checks nothing.
				max =
					(!currEntry.RangeFromTopFrame.HasValue)
						? stack.Count
						: Math.Min(currEntry.RangeFromTopFrame.Value,
									stack.Count);

				// now iterate on stack that corresponds indices
				for (int j = 0; j < max; j++)
				{
					// The test is an ordinal prefix match, so the entry text must match the start
					// of the frame string exactly, including case. An empty signature matches any
					// frame.
					if (!stack[j].StartsWith(currEntry.StackFrameSignature, StringComparison.Ordinal))
					{
						continue;
					}

					// match denyEntry, no need to finish matching stack, this is our Optional victim
					return true;
				}
			}

			// iterated everything, no denial
			return false;
		}

		/// <summary>
		/// A missing stack-blacklist element returns the shared empty instance, so many triggers
		/// share one object.
		/// </summary>
		public static StackDenylist CreateFromXml(XmlNode node)
		{
			XmlNode stackBlacklistSpec = node.SelectSingleNode("stack-blacklist");

			if (stackBlacklistSpec is null)
			{
				return EmptyStackDenyList;
			}

			var temporaryParseList = new List<StackDenyEntry>();
			XmlNodeList entries = stackBlacklistSpec.SelectNodes("entry");

			if (entries is null)
			{
				return EmptyStackDenyList;
			}

			foreach (XmlNode currStackDenyEntry in entries)
			{
				string rangeFromTopFrameRawText = currStackDenyEntry?.Attributes?["rangeFromTopFrame"]?.InnerText;

				// A non-numeric or absent range means unlimited. Negative numbers parse, and they
				// match nothing because the inner loop never runs.
				bool isRangeFromTopFrameSpecified = int.TryParse(rangeFromTopFrameRawText, out int rangeFromTopFrameInt);

				// Note: if "rangeFromTopFrame" not specified, that's OK, it's not required; we will search ALL the frames.
				// Search the top N frames, if the range is specified. Else, use all the frames.
				temporaryParseList.Add(
					new StackDenyEntry(
						rangeFromTopFrame: (isRangeFromTopFrameSpecified) ? rangeFromTopFrameInt : default(int?),
						stackFrameSignature: currStackDenyEntry.InnerText
					));
			}

			// we have to at least denylist something for this to be considered valid
			if (temporaryParseList.Count <= 0)
			{
				// An element with no entries gets a fresh empty list rather than the shared
				// instance. Both behave the same in Matches.
				return new StackDenylist();
			}

			StackDenyEntry[] entryStackDenyList = temporaryParseList.ToArray();

			return new StackDenylist(entryStackDenyList);
		}
	}
}
