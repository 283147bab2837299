/*
 * Holds prefixes that are matched against stack frame strings, read from a stack-blacklist element
 * and written back in the same shape. A null or empty list never matches, and ToXElement returns
 * null for it so that no element is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace DalteNo.Policy
{
    public class StackBlacklist
    {
        private string[] _blacklist;

        public int Length => _blacklist != null ? _blacklist.Length : 0;

        public StackBlacklist(string[] blacklist)
        {
            _blacklist = blacklist;
        }

        /// <summary>
        /// Returns true when any frame starts with any entry, compared ordinally and
        /// case-sensitively. For example, the entry "System.Web" matches the frame
        /// "System.Web.UI.Page" but not "system.web.ui".
        /// </summary>
        public bool Matches(string[] stack)
        {
            if(_blacklist == null || _blacklist.Length == 0)
            {
                return false;
            }

            if(stack == null || stack.Length == 0)
            {
                return false;
            }

            for (int i=0; i < _blacklist.Length; i++)
            {
                string stackblacklistEntry = _blacklist[i];  // to avoid Access to modified closure
                if (Array.Exists(stack, s => s.StartsWith(stackblacklistEntry, StringComparison.Ordinal)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Entries are taken as inner text in document order. When the element is missing or has no
        /// entry children, the result wraps null and Length is 0.
        /// </summary>
        public static StackBlacklist CreateFromXml(XmlNode node)
        {
            XmlNode stackBlacklistNode = node.SelectSingleNode("stack-blacklist");
            if(stackBlacklistNode != null)
            {
                List<string> blacklist = new List<string>();
                XmlNodeList entryNodes = stackBlacklistNode.SelectNodes("entry");
                if (entryNodes != null)
                {
                    foreach (XmlNode entryNode in entryNodes)
                    {
                        blacklist.Add(entryNode.InnerText);
                    }
                }

                if (blacklist.Count > 0)
                {
                    return new StackBlacklist(blacklist.ToArray());
                }
            }
            return new StackBlacklist(null);
        }

        public XElement ToXElement()
        {
            return (_blacklist != null && _blacklist.Length > 0) ?
                new XElement("stack-blacklist",
                    from entry in _blacklist
                    select new XElement("entry", entry)
                ) : null;
        }
    }
}
