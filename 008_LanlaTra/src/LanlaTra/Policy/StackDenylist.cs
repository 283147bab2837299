/*
 * Holds stack frame prefixes read from a stack-blacklist element and reports whether a call stack
 * has any frame beginning with one of them.
 */
using System.Collections.Generic;
using System.Xml;

namespace LanlaTra.Policy
{
    public class StackDenylist
    {
        public int Length => _denyList?.Length ?? 0;

        private readonly string[] _denyList;

        public StackDenylist(string[] denyList = null)
        {
            // A null argument becomes an empty array, so _denyList is never null and Matches can
            // read its Length directly.
            _denyList = denyList ?? new string[] { };
        }

        // check if any frame of the stack starts with any of the denylist entries
        public bool Matches(IReadOnlyList<string> stack)
        {
            if (_denyList.Length == 0 ||
                stack == null ||
                stack.Count == 0)
            {
                return false;
            }

            for (int denyListIndex = 0; denyListIndex < _denyList.Length; denyListIndex++)
            {
                var denyListStackFrame = _denyList[denyListIndex];

                for (int searchIndex = 0; searchIndex < stack.Count; searchIndex++)
                {
                    // The ordinal comparison is case-sensitive: the entry System.Web. matches the
                    // frame System.Web.HttpApplication.Execute but not system.web.Foo. The first
                    // hit returns true at once.
                    if (stack[searchIndex].StartsWith(denyListStackFrame, System.StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public static StackDenylist CreateFromXml(XmlNode node)
        {
            var strings = new List<string>();
            var sbNode = node.SelectSingleNode("stack-blacklist");

            var nodes = sbNode?.SelectNodes("entry");

            if (nodes != null)
            {
                foreach (XmlNode n in nodes)
                {
                    // InnerText is kept untrimmed, so whitespace around an entry's text becomes
                    // part of its prefix.
                    strings.Add(n.InnerText);
                }
            }

            if (strings.Count > 0)
            {
                return new StackDenylist(strings.ToArray());
            }

            return new StackDenylist();
        }
    }
}
