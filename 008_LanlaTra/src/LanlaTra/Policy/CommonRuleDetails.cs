/*
 * Holds the method-level settings shared by every rule: a parsed method signature, scoping,
 * transform, inheritance and copy-return flags, an optional inherit deny list and an onlyif
 * condition. CreateFromXml reads these from a policy XML node, parsing the signature and each
 * dont-inherit child. AddXAttributes and AddXElements write them back onto an XElement for
 * instrumentation output. OnlyIf is the only value that can change after construction.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using DalteNo.Policy;

namespace LanlaTra.Policy
{
    public class CommonRuleDetails
    {
        public const string TaskSensorEventTransform = "TaskSensorEventTransform";

        /** Method signature that always has the actual concrete class for virtual methods */
        public string MethodSignature => SigInfo?.GetSignature();

        /// <summary>
        /// Raw signature text as given; Rule's forwarding constructor re-parses this string instead
        /// of reusing SigInfo.
        /// </summary>
        public string OriginalMethodSignature { get; }
        public bool IsScoped { get; }
        public string Transform { get; }
        public bool Inherit { get; }
        public bool CopyReturn { get; }
        public string OnlyIf { get; set; }
        public MethodSignatureInfo SigInfo { get; }
        /// <summary>
        /// Null when no deny list was supplied, in which case AddXElements writes no children.
        /// </summary>
        public IEnumerable<MethodSignatureInfo> InheritDenylist { get; }

        public CommonRuleDetails(
            string sig,
            bool isScoped = true,
            string transform = "",
            bool inherit = false,
            bool copyReturn = false,
            IEnumerable<MethodSignatureInfo> inheritDenyList = null,
            string onlyIf = null)
        {
            SigInfo = MethodSignatureParser.ParseMethodSignature(sig);
            OriginalMethodSignature = sig;
            IsScoped = isScoped;
            Transform = transform;
            Inherit = inherit;
            CopyReturn = copyReturn;
            InheritDenylist = inheritDenyList;
            OnlyIf = onlyIf;
        }

        public static CommonRuleDetails CreateFromXml(XmlNode node)
        {
            // The signature attribute is required: when it is absent the indexer yields null and
            // the Value access throws.
            var sig = node.Attributes["signature"].Value;
            var transform = node.Attributes["transform"]?.Value ?? "";
            // Scoping comes from the transform name, so a transform such as "UnscopedFoo" gives
            // IsScoped false, while a missing transform (empty string) gives true.
            var isScoped = !transform.StartsWith("Unscoped");
            // A missing or unparsable value leaves the flag false; parsing ignores case, so the
            // "True" that AddXAttributes writes reads back as true.
            bool.TryParse(node.Attributes["inherit"]?.Value ?? "false", out var inherit);
            bool.TryParse(node.Attributes["copyReturn"]?.Value ?? "false", out var copyReturn);
            var inheritDenyList = GetInheritDenylist(node);
            var onlyIf = node.Attributes["onlyif"]?.Value;

            return new CommonRuleDetails(sig, isScoped, transform, inherit, copyReturn, inheritDenyList, onlyIf);
        }

        private static IEnumerable<MethodSignatureInfo> GetInheritDenylist(XmlNode node)
        {
            var denyListContainers = node.SelectNodes("dont-inherit");
            if (denyListContainers == null)
            {
                return null;
            }
            var inheritDenyList = new List<MethodSignatureInfo>();
            foreach (XmlNode n in denyListContainers)
            {
                // Entries the parser returns null for are dropped, so one bad dont-inherit entry
                // does not fail the whole rule.
                var signatureInfo = MethodSignatureParser.ParseMethodSignature(n.InnerText);
                if (signatureInfo == null)
                {
                    continue;
                }
                inheritDenyList.Add(signatureInfo);
            }
            return inheritDenyList;
        }

        internal void AddXAttributes(XElement xml)
        {
            // MethodSignature is rendered from SigInfo, so a signature that failed to parse
            // surfaces here as an exception rather than as an empty attribute.
            if (MethodSignature == null)
            {
                throw new ArgumentNullException(nameof(MethodSignature));
            }
            xml.Add(new XAttribute("signature", MethodSignature));
            xml.Add(new XAttribute("copyReturn", CopyReturn.ToString()));
            xml.Add(new XAttribute("transform", Transform));
            xml.Add(new XAttribute("inherit", Inherit.ToString()));
        }

        internal void AddXElements(XElement xml)
        {
            if (InheritDenylist == null)
            {
                return;
            }
            foreach (var signatureInfo in InheritDenylist)
            {
                var d = new XElement("dont-inherit", signatureInfo.GetSignature());
                xml.Add(d);
            }
        }
    }
}
