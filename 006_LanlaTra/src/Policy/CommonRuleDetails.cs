/*
 * Holds the per-method settings shared by every rule: a parsed signature, the enterOnly, scoped,
 * inherit and copyReturn flags, and an optional list of signatures that inheritance skips.
 * CreateFromXml reads these from a policy node's attributes and dont-inherit children.
 * AddXAttributes and AddXElements write them back out as attributes and child elements of an
 * instrumentation element, so the names read and the names written must match.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using DalteNo.Policy;

namespace LanlaTra.Policy
{
    /// <summary>
    /// Common rule data for method instrumentation
    /// </summary>
    public class CommonRuleDetails
    {
        /// <summary>
        /// Null whenever SigInfo is null.
        /// </summary>
        public string MethodSignature => SigInfo?.GetSignature();
        public bool EnterOnly { get; }
        public bool IsScoped { get; }
        public bool Inherit { get; }
        public bool CopyReturn { get; }

        public MethodSignatureInfo SigInfo { get; }
        public IEnumerable<MethodSignatureInfo> InheritDenylist { get; } 

        public CommonRuleDetails(string sig,
                                 bool enterOnly = false,
                                 bool isScoped=true,
                                 bool inherit = false,
                                 bool copyReturn = false,
                                 IEnumerable<MethodSignatureInfo> inheritDenylist = null)
        {
            SigInfo = MethodSignatureParser.ParseMethodSignature(sig);
            EnterOnly = enterOnly;
            IsScoped = isScoped;
            Inherit = inherit;
            InheritDenylist = inheritDenylist;
            CopyReturn = copyReturn;
        }
        public static CommonRuleDetails CreateFromXml(XmlNode node)
        {
            // The attribute indexer returns null when signature is missing, so this line throws
            // and no rule is built.
            var sig = node.Attributes["signature"].Value;

            // A missing attribute falls back to the default text, but a value that is present and
            // is not true or false makes TryParse yield false; for example scoped="yes" gives
            // false, not the default true.
            bool.TryParse(node.Attributes["enterOnly"]?.Value ?? "false", out var enterOnly);
            bool.TryParse(node.Attributes["scoped"]?.Value ?? "true", out var scoped);
            bool.TryParse(node.Attributes["inherit"]?.Value ?? "false", out var inherit);
            bool.TryParse(node.Attributes["copyReturn"]?.Value ?? "false", out var copyReturn);
            var denyList = GetInheritDenylist(node);

            return new CommonRuleDetails(sig, enterOnly, scoped, inherit, copyReturn, denyList);
        }

        private static IEnumerable<MethodSignatureInfo> GetInheritDenylist(XmlNode node)
        {
            var inheritDenylistNodes = node.SelectNodes("dont-inherit");
            if (inheritDenylistNodes == null)
            {
                return null;
            }

            var inheritDenylist = new List<MethodSignatureInfo>();
            // Entries whose text parses to null are dropped, so three dont-inherit children of
            // which one fails to parse give a list of two; with no children the list is empty
            // rather than null.
            foreach (var denylistNode in inheritDenylistNodes)
            {
                var denySigInfo = MethodSignatureParser.ParseMethodSignature(((XmlNode)denylistNode).InnerText);
                if (denySigInfo != null)
                {
                    inheritDenylist.Add(denySigInfo);
                }
            }

            return inheritDenylist;
        }

        internal void AddXAttributes(XElement xml)
        {
            xml.Add(new XAttribute("signature", MethodSignature));
            xml.Add(new XAttribute("copyReturn", this.CopyReturn.ToString()));
            xml.Add(new XAttribute("enterOnly", this.EnterOnly.ToString()));
            xml.Add(new XAttribute("inherit", this.Inherit.ToString()));
            xml.Add(new XAttribute("scoped", this.IsScoped.ToString()));
        }

        internal void AddXElements(XElement xml)
        {
            // A null denylist writes no dont-inherit children, just as an empty one does.
            if (this.InheritDenylist == null)
            {
                return;
            }
            foreach (var sigInfo in this.InheritDenylist)
            {
                var dont = new XElement("dont-inherit", sigInfo.GetSignature());
                xml.Add(dont);
            }
        }
    }
}
