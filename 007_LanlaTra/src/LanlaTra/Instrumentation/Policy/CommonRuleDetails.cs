/*
 * Holds the settings that a policy rule keeps for the method it hooks: the parsed signature,
 * scoping, transform name, inheritance flags, a list of signatures excluded from inheritance, an
 * optional condition and assembly version ranges. CreateFromXml reads these from a policy XML
 * node's attributes and child elements and passes them to the constructor, with missing values
 * falling back to an empty transform and false flags. AddXAttributes and AddXElements write the
 * settings back onto an XElement that the caller builds.
 */
using DalteNo.Configurations.Utilities;
using DalteNo.ExtensionMethods;
using DalteNo.Policy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using DalteNo.Model;

namespace LanlaTra.Instrumentation.Policy
{
    public class CommonRuleDetails
    {
        public const string TaskSensorEventTransform = "TaskSensorEventTransform";

        /// <summary>
        /// Rebuilt from the parsed SigInfo on every read, so it can differ in form from the text
        /// passed in; OriginalMethodSignature keeps that text exactly.
        /// </summary>
        public string MethodSignature { get => SigInfo.GetSignature(false); }

        public string OriginalMethodSignature { get; }

        public bool IsScoped { get; }

        public string Transform { get; }

        public bool Inherit { get; }

        public bool CopyReturn { get; }

        public string OnlyIf { get; }

        public MethodSignatureInfo SigInfo { get; }

        public IEnumerable<MethodSignatureInfo> InheritDenylist { get; }

        public IReadOnlyList<AssemblyEntry> AssemblyEntries { get; }

        public CommonRuleDetails(
            string sig,
            bool isScoped = true,
            string transform = "",
            bool inherit = false,
            bool copyReturn = false,
            IEnumerable<MethodSignatureInfo> inheritDenyList = null,
            string onlyIf = null,
            IReadOnlyList<AssemblyEntry> assemblyList = null)
        {
            // The signature text is parsed once here, and SigInfo is the only source for
            // MethodSignature afterwards.
            SigInfo = MethodSignatureParser.ParseMethodSignature(sig);
            OriginalMethodSignature = sig;
            IsScoped = isScoped;
            // Interning lets the many rules that share a transform name share one string instance.
            Transform = SafeStringIntern.Intern(transform);
            Inherit = inherit;
            CopyReturn = copyReturn;
            InheritDenylist = inheritDenyList;
            OnlyIf = onlyIf;
            AssemblyEntries = assemblyList;
        }

        public static CommonRuleDetails CreateFromXml(XmlNode node)
        {
            // The signature attribute is required: a missing attribute makes the indexer return
            // null, and reading Value then throws.
            var sig = node.Attributes["signature"].Value;
            var transformAttr = node.Attributes["transform"]?.Value ?? "";
            // Scope is derived from the transform prefix, so a transform of "UnscopedFoo" gives
            // false, while a missing or empty transform gives true.
            var isScoped = !transformAttr.StartsWith("Unscoped");

            var inheritAttr = node.Attributes["inherit"]?.Value ?? "false";
            // The TryParse result is ignored, so unparsable text such as "yes" leaves inherit
            // false; "True" and "true" both parse.
            bool.TryParse(inheritAttr, out var inherit);

            var copyReturnAttr = node.Attributes["copyReturn"]?.Value ?? "false";
            bool.TryParse(copyReturnAttr, out var copyReturn);

            var inheritDenyList = GetInheritDenylist(node);

            var assemblyList = AssemblyList.CreateFromXml(node);

            var onlyIfAttr = node.Attributes["onlyif"]?.Value;

            return new CommonRuleDetails(sig, isScoped, transformAttr, inherit, copyReturn, inheritDenyList, onlyIfAttr, assemblyList.AssemblyEntries);
        }

        private static IEnumerable<MethodSignatureInfo> GetInheritDenylist(XmlNode node)
        {
            // The relative XPath matches only direct children named dont-inherit; when there are
            // none, the result is an empty list rather than null.
            var inheritNodes = node.SelectNodes("dont-inherit");
            if (inheritNodes == null)
            {
                return null;
            }

            var signatures = new List<MethodSignatureInfo>();
            foreach (XmlNode inheritNode in inheritNodes)
            {
                var sig = MethodSignatureParser.ParseMethodSignature(inheritNode.InnerText);
                // Entries whose text does not parse are dropped silently rather than failing the
                // whole rule.
                if (sig == null)
                {
                    continue;
                }

                signatures.Add(sig);
            }

            return signatures;
        }

        /// <summary>
        /// Writes the scalar settings as attributes; a missing signature throws before anything is
        /// added to the element.
        /// </summary>
        internal void AddXAttributes(XElement xml)
        {
            if (MethodSignature == null)
            {
                throw new ArgumentNullException(nameof(MethodSignature));
            }

            xml.Add(new XAttribute("signature", MethodSignature));
            // bool.ToString writes "True" or "False", which bool.TryParse in CreateFromXml reads
            // back.
            xml.Add(new XAttribute("copyReturn", CopyReturn.ToString()));
            // IsScoped has no attribute of its own because reading the XML back derives it again
            // from this transform prefix.
            xml.Add(new XAttribute("transform", Transform));
            xml.Add(new XAttribute("inherit", Inherit.ToString()));
        }

        internal void AddXElements(XElement xml)
        {
            if (InheritDenylist != null)
            {
                foreach (var dontInherit in InheritDenylist)
                {
                    var element = new XElement("dont-inherit", dontInherit.GetSignature(false));
                    xml.Add(element);
                }
            }

            // A null or empty assembly list adds no assembly elements.
            if (AssemblyEntries == null || AssemblyEntries.Count <= 0)
            {
                return;
            }
            foreach (var entry in AssemblyEntries)
            {
                var element = new XElement("assembly");
                element.Add(new XAttribute("name", entry.Name));
                // Each version is written with four components; maxVersion is optional and is left
                // out when absent.
                element.Add(new XAttribute("minVersion", entry.MinVersion.ToString(4)));
                if (entry.MaxVersion != null)
                {
                    element.Add(new XAttribute("maxVersion", entry.MaxVersion.ToString(4)));
                }

                xml.Add(element);
            }
        }
    }
}
