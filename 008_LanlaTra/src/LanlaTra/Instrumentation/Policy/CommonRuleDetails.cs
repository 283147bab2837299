/*
 * Holds the settings shared by every instrumentation rule and converts them to and from XML.
 * CreateFromXml reads a method node's attributes and its dont-inherit children, then passes them
 * to the constructor. The constructor parses the signature string into SigInfo and interns the
 * transform. AddXAttributes and AddXElements later write those settings back onto an XElement.
 * Rule.GetCommonInstrumentationXml calls them in that order, attributes first and then child
 * elements. All properties are get-only.
 */
using DalteNo.Configurations.Utilities;
using DalteNo.Policy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace LanlaTra.Instrumentation.Policy
{
    public class CommonRuleDetails
    {
        public const string TaskSensorEventTransform = "TaskSensorEventTransform";

        /// <summary>
        /// This is produced by SigInfo rather than taken from the raw input string, which
        /// OriginalMethodSignature keeps; both the XML output and Rule.ActionId use this form.
        /// </summary>
        public string MethodSignature => SigInfo.GetSignature(false);

        /// <summary>
        /// Rule's copying constructor passes this string rather than MethodSignature, so the copy
        /// is parsed from the same input.
        /// </summary>
        public string OriginalMethodSignature { get; }


        public bool IsScoped { get; }
        public string Transform { get; }
        public bool Inherit { get; }
        public bool CopyReturn { get; }
        public string OnlyIf { get; }
        public MethodSignatureInfo SigInfo { get; }
        public IEnumerable<MethodSignatureInfo> InheritDenylist { get; }
        public IReadOnlyList<AssemblyEntry> AssemblyEntries { get; }

        public CommonRuleDetails(string sig,
                                 bool isScoped = true,
                                 string transform = "",
                                 bool inherit = false,
                                 bool copyReturn = false,
                                 IEnumerable<MethodSignatureInfo> inheritDenyList = null,
                                 string onlyIf = null,
                                 IReadOnlyList<AssemblyEntry> assemblyList = null)
        {
            OriginalMethodSignature = sig;
            SigInfo = MethodSignatureParser.ParseMethodSignature(sig);
            IsScoped = isScoped;
            Transform = SafeStringIntern.Intern(transform);
            Inherit = inherit;
            CopyReturn = copyReturn;
            InheritDenylist = inheritDenyList;
            OnlyIf = onlyIf;
            AssemblyEntries = assemblyList;
        }

        public static CommonRuleDetails CreateFromXml(XmlNode node)
        {
            // The signature attribute is read without a null check, so the node must carry it;
            // every other attribute is optional.
            XmlAttribute signatureAttr = node.Attributes["signature"];
            string signature = signatureAttr.Value;

            XmlAttribute transformAttr = node.Attributes["transform"];
            string transform = transformAttr?.Value ?? "";
            // Scope comes only from the transform name: a value such as "UnscopedX" gives false,
            // while an empty or absent transform gives true.
            bool isScoped = !transform.StartsWith("Unscoped");

            XmlAttribute inheritAttr = node.Attributes["inherit"];
            string inheritString = inheritAttr?.Value ?? "false";
            // TryParse ignores case, so "True" and "true" both set the flag; any other text, such
            // as "yes", leaves it false, the same as a missing attribute.
            bool.TryParse(inheritString, out bool inherit);

            XmlAttribute copyReturnAttr = node.Attributes["copyReturn"];
            string copyReturnString = copyReturnAttr?.Value ?? "false";
            bool.TryParse(copyReturnString, out bool copyReturn);

            IEnumerable<MethodSignatureInfo> inheritDenyList = GetInheritDenylist(node);

            var assemblyList = AssemblyList.CreateFromXml(node);

            // The attribute name is all lowercase; when it is absent, OnlyIf stays null.
            XmlAttribute onlyIfAttr = node.Attributes["onlyif"];
            string onlyIf = onlyIfAttr?.Value;

            return new CommonRuleDetails(signature,
                                         isScoped,
                                         transform,
                                         inherit,
                                         copyReturn,
                                         inheritDenyList,
                                         onlyIf,
                                         assemblyList.AssemblyEntries);
        }

        /// <summary>
        /// Parses the text of each dont-inherit child element as a signature and skips entries for
        /// which the parser returns null. A node with no valid children yields an empty list; null
        /// comes back only when SelectNodes returns null.
        /// </summary>
        private static IEnumerable<MethodSignatureInfo> GetInheritDenylist(XmlNode node)
        {
            XmlNodeList dontInheritXmlNodes = node.SelectNodes("dont-inherit");
            if (dontInheritXmlNodes == null)
            {
                return null;
            }

            var dontInheritList = new List<MethodSignatureInfo>();
            foreach (XmlNode dontInheritNode in dontInheritXmlNodes)
            {
                var dontInheritSig = dontInheritNode.InnerText;
                MethodSignatureInfo dontInheritSigInfo = MethodSignatureParser.ParseMethodSignature(dontInheritSig);
                if (dontInheritSigInfo == null)
                {
                    continue;
                }

                dontInheritList.Add(dontInheritSigInfo);
            }

            return dontInheritList;
        }

        internal void AddXAttributes(XElement xml)
        {
            // This is checked before anything is added, so a failure leaves the element untouched.
            if (MethodSignature == null)
            {
                throw new ArgumentNullException("MethodSignature");
            }

            xml.Add(new XAttribute("signature", MethodSignature));
            // bool.ToString writes "True" or "False", which the TryParse calls in CreateFromXml
            // read back.
            xml.Add(new XAttribute("copyReturn", CopyReturn.ToString()));
            xml.Add(new XAttribute("transform", Transform));
            xml.Add(new XAttribute("inherit", Inherit.ToString()));
        }

        /// <summary>
        /// Writes one dont-inherit element per deny-list entry in the parser's signature form, then
        /// one assembly element per entry; a null or empty assembly list adds nothing more.
        /// </summary>
        internal void AddXElements(XElement xml)
        {
            if (InheritDenylist != null)
            {
                foreach (MethodSignatureInfo info in InheritDenylist)
                {
                    XElement dontInherit = new XElement("dont-inherit", info.GetSignature(false));
                    xml.Add(dontInherit);
                }
            }

            if (AssemblyEntries == null || AssemblyEntries.Count <= 0)
            {
                return;
            }

            foreach (var entry in AssemblyEntries)
            {
                var xmlEntry = new XElement("assembly");
                xmlEntry.Add(new XAttribute("name", entry.Name));
                xmlEntry.Add(new XAttribute("minVersion", entry.MinVersion.ToString(4)));
                // maxVersion is left off when absent, while minVersion is always written.
                if (entry.MaxVersion != null)
                {
                    xmlEntry.Add(new XAttribute("maxVersion", entry.MaxVersion.ToString(4)));
                }

                xml.Add(xmlEntry);
            }
        }
    }
}
