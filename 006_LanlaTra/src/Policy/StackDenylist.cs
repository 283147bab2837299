/*
 * Holds a list of prefixes and reports whether any frame of a given stack starts with one of them.
 * CreateFromXml builds it from the entry children of a stack-blacklist node. An absent node or a
 * node with no entries gives a denylist that never matches.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace LanlaTra.Policy
{
    public class StackDenylist
    {
        private readonly string[] _denyList;

        /// <summary>
        /// Reports 0 when the array is null, which is what CreateFromXml produces when there are no
        /// entries.
        /// </summary>
        public int Length => this._denyList?.Length ?? 0;

        public StackDenylist()
        {
            this._denyList = new string[0];
        }

        public StackDenylist(string[] denyList)
        {
            this._denyList = denyList;
        }

        public bool Matches(IReadOnlyList<string> stack)
        {
            if (this._denyList == null || this._denyList.Length == 0)
            {
                return false;
            }

            if (stack == null || stack.Count == 0)
            {
                return false;
            }

            for (var i = 0; i < this._denyList.Length; i++)
            {
                var blackListEntry = this._denyList[i];

                for (var j = 0; j < stack.Count; j++)
                {
                    // An ordinal, case-sensitive prefix test. With the entry "System.IO.", the
                    // frame "System.IO.File.Open" matches but "system.io.File" does not, and the
                    // first hit returns true.
                    if (stack[j].StartsWith(blackListEntry, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public static StackDenylist CreateFromXml(XmlNode node)
        {
            var stackBlackListNode = node.SelectSingleNode("stack-blacklist");
            if (stackBlackListNode != null)
            {
                var entries = new List<string>();
                var entryNodes = stackBlackListNode.SelectNodes("entry");
                if (entryNodes != null)
                {
                    foreach (XmlNode entryNode in entryNodes)
                    {
                        entries.Add(entryNode.InnerText);
                    }
                }

                if (entries.Count > 0)
                {
                    return new StackDenylist(entries.ToArray());
                }
            }

            // Passes null rather than an empty array; Matches and Length both treat null as empty.
            return new StackDenylist(null);
        }
    }
}
