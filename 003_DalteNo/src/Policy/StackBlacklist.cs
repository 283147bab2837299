/*
 * Holds string prefixes and tests call stacks against them, reading from and writing to a
 * stack-blacklist XML element. CreateFromXml collects the inner text of each entry child. With no
 * element or no entries it builds an instance with a null list, which Matches treats as never
 * matching and ToXElement treats as nothing to write.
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
        private readonly string[] _blacklist;

        public int Length
        {
            // A null list reports a Length of 0.
            get { return _blacklist?.Length ?? 0; }
        }

        public StackBlacklist(string[] blacklist)
        {
            _blacklist = blacklist;
        }

        /// <summary>
        /// Returns true if any frame of the stack starts with one of the blacklisted entries.
        /// </summary>
        public bool Matches(string[] stack)
        {
            if (_blacklist == null || _blacklist.Length == 0)
            {
                return false;
            }
            if (stack == null || stack.Length == 0)
            {
                return false;
            }

            // Every entry is tested against every frame with an ordinal prefix check. For example,
            // entry "System.Web" matches frame "System.Web.HttpRequest.get_Files" but not
            // "system.web.X". An empty entry matches any frame, and the first hit returns at once.
            for (int i = 0; i < _blacklist.Length; i++)
            {
                string entry = _blacklist[i];
                for (int j = 0; j < stack.Length; j++)
                {
                    if (stack[j].StartsWith(entry, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public static StackBlacklist CreateFromXml(XmlNode node)
        {
            XmlNode blacklistNode = node.SelectSingleNode("stack-blacklist");
            if (blacklistNode != null)
            {
                List<string> entries = new List<string>();
                XmlNodeList entryNodes = blacklistNode.SelectNodes("entry");
                if (entryNodes != null)
                {
                    foreach (XmlNode entryNode in entryNodes)
                    {
                        entries.Add(entryNode.InnerText);
                    }
                }
                if (entries.Count > 0)
                {
                    return new StackBlacklist(entries.ToArray());
                }
            }
            return new StackBlacklist(null);
        }

        public XElement ToXElement()
        {
            if (_blacklist != null && _blacklist.Length != 0)
            {
                return new XElement("stack-blacklist",
                    _blacklist.Select(entry => new XElement("entry", entry)));
            }
            // The method returns null instead of an empty element; LINQ to XML skips null content
            // when this is added to a parent.
            return null;
        }
    }
}
