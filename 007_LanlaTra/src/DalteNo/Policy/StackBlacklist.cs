/*
 * Holds a list of class-name prefixes that Matches tests against stack frame strings, and reads or
 * writes that list as a StackBlacklist XML element of Class children. A blacklist built from null,
 * or from XML without Class entries, has Length zero, matches nothing and serializes to null.
 * Because of that, an empty list is not written back as an empty element.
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
            get { return _blacklist?.Length ?? 0; }
        }

        public StackBlacklist(string[] blacklist)
        {
            _blacklist = blacklist;
        }

        /// <summary>
        /// Returns true as soon as any frame starts with any entry, compared ordinally and
        /// case-sensitively. For example, the entry System.Web matches the frame
        /// System.Web.HttpApplication.Execute. A null or empty blacklist or stack gives false.
        /// </summary>
        public bool Matches(string[] stack)
        {
            if (_blacklist == null || _blacklist.Length <= 0)
            {
                return false;
            }
            if (stack == null || stack.Length == 0)
            {
                return false;
            }
            for (int i = 0; i < _blacklist.Length; i++)
            {
                string classname = _blacklist[i];
                for (int j = 0; j < stack.Length; j++)
                {
                    if (stack[j].StartsWith(classname, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        //<StackBlacklist></StackBlacklist>
        public static StackBlacklist CreateFromXml(XmlNode node)
        {
            var stackBlacklistNode = node.SelectSingleNode("StackBlacklist");
            // The body runs at most once, because the step sets n to null; the loop only skips
            // parsing when the StackBlacklist node is absent.
            for (var n = stackBlacklistNode; n != null; n = null)
            {
                List<string> blacklist = new List<string>();

                var valueNodes = n.SelectNodes("Class");
                if (valueNodes != null)
                {
                    foreach (XmlNode valueNode in valueNodes)
                    {
                        blacklist.Add(valueNode.InnerText);
                    }
                }

                if (blacklist.Count > 0)
                {
                    return new StackBlacklist(blacklist.ToArray());
                }
            }

            // Reached when the node is absent or had no Class entries, so callers always get an
            // object, never null.
            return new StackBlacklist(null);
        }

        public XElement ToXElement()
        {
            if (_blacklist != null && _blacklist.Length != 0)
            {
                return new XElement("StackBlacklist", _blacklist.Select(entry => new XElement("Class", entry)));
            }

            return null;
        }
    }
}
