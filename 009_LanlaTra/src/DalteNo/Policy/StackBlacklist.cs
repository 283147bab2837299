/*
 * Holds stack-frame prefixes read from a policy XML node, tests captured stacks against them, and
 * writes the same list back out as XML. An absent node, an absent entry list or zero entries all
 * leave the array null, so Length reports 0 and Matches returns false.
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
        private readonly string[] blacklist;

        public int Length
        {
            get { return blacklist == null ? 0 : blacklist.Length; }
        }


        public StackBlacklist(string[] blacklist)
        {
            this.blacklist = blacklist;
        }


        public bool Matches(string[] stack)
        {
            if (blacklist == null || blacklist.Length == 0 || stack == null || stack.Length == 0)
            {
                return false;
            }

            // Any frame starting with any entry is a match, compared ordinally and so
            // case-sensitively: entry "System.Web." matches frame
            // "System.Web.HttpApplication.Execute" but not "system.web.Foo".
            for (var i = 0; i < blacklist.Length; ++i)
            {
                var entry = blacklist[i];
                for (var j = 0; j < stack.Length; ++j)
                {
                    if (stack[j].StartsWith(entry, StringComparison.Ordinal)) {  return true; }
                }
            }

            return false;
        }


        public static StackBlacklist CreateFromXml(XmlNode node)
        {
            var policyNode = node.SelectSingleNode("stack-blacklist");
            if (policyNode == null)
            {
                return new StackBlacklist(null);
            }
            var entries = new List<string>();
            var entryNodes = policyNode.SelectNodes("entry");
            if (entryNodes != null)
            {
                foreach (var entryNode in entryNodes)
                {
                    entries.Add(((XmlNode)entryNode).InnerText);
                }
            }

            return entries.Count > 0 ? new StackBlacklist(entries.ToArray()) : new StackBlacklist(null);
        }


        /// <summary>
        /// Returns null when there are no entries, so an empty blacklist is left out of the output
        /// rather than written as an empty element.
        /// </summary>
        public XElement ToXElement()
        {
            if (blacklist != null && blacklist.Length > 0)
            {
                return new XElement("stack-blacklist", from entry in blacklist select new XElement("entry", entry));
            }

            return null;
        }
    }
}
