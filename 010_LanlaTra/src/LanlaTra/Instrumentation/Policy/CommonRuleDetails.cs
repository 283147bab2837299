/*
 * Holds the settings every rule shares and moves them between policy XML and objects: the
 * signature and its parsed form, scoping, transform, inheritance, copy-return, an onlyif
 * condition, a deny list of signatures not to inherit into, and assembly entries. CreateFromXml
 * reads an XmlNode's attributes and child elements and passes them to the constructor. The
 * constructor parses the signature once and keeps the raw text alongside the parsed form.
 * AddXAttributes and AddXElements write most of these settings back onto an XElement, and Rule
 * calls them in that order to build its instrumentation element.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using DalteNo.Configurations.Utilities;
using DalteNo.Policy;

namespace LanlaTra.Instrumentation.Policy
{
    /// <summary>
    /// These are rule details common to all types of rules.
    /// </summary>
    public class CommonRuleDetails
    {
        public const string TaskSensorEventTransform = "TaskSensorEventTransform";

        /// <summary>
        /// Rebuilt from the parsed SigInfo on each read, so its text may differ from
        /// OriginalMethodSignature.
        /// </summary>
        public string MethodSignature => SigInfo.GetSignature(false);

        // The rule sig info can change the method signature.
        // The original method signature is used for pairing methods to rules.
        // e.g. InterceptAttribute rules
        public string OriginalMethodSignature { get; }
        public bool IsScoped { get; }
        public string Transform { get; }

        public bool Inherit { get; }
        public bool CopyReturn { get; }
        public string OnlyIf { get; }
        public MethodSignatureInfo SigInfo { get; }
        public IEnumerable<MethodSignatureInfo> InheritDenylist { get; }

        public IReadOnlyList<AssemblyEntry> AssemblyEntries { get; }

        public CommonRuleDetails(string sig, bool isScoped = true, string transform = "", bool inherit = false, bool copyReturn = false, IEnumerable<MethodSignatureInfo> inheritDenyList = null, string onlyIf = null, IReadOnlyList<AssemblyEntry> assemblyList = null)
        {
            // The signature is parsed once here, and every SigInfo-based property depends on this
            // result; the raw string is kept separately for pairing methods to rules.
            SigInfo = MethodSignatureParser.ParseMethodSignature(sig);
            OriginalMethodSignature = sig;
            IsScoped = isScoped;
            Inherit = inherit;
            InheritDenylist = inheritDenyList;
            CopyReturn = copyReturn;
            Transform = SafeStringIntern.Intern(transform);
            OnlyIf = onlyIf;
            AssemblyEntries = assemblyList;
        }

        public static CommonRuleDetails CreateFromXml(XmlNode node)
        {
            // A missing signature attribute makes the indexer return null, so this line throws;
            // every other attribute read here is optional.
            var methodSignature = node.Attributes["signature"].Value;
            var transform = node.Attributes["transform"]?.Value ?? "";
            // Scope is not stored in the XML but derived from the transform name: "UnscopedX"
            // gives false, while an empty or absent transform gives true.
            var isScoped = !transform.StartsWith("Unscoped");
            // A missing or unparsable value leaves the out variable false; parsing ignores case,
            // so the "True"/"False" written by AddXAttributes reads back.
            bool.TryParse(node.Attributes["inherit"]?.Value ?? "false", out bool inherit);
            bool.TryParse(node.Attributes["copyReturn"]?.Value ?? "false", out bool copyReturn);
            IEnumerable<MethodSignatureInfo> inheritDenyList = GetInheritDenylist(node);
            var assemblyList = AssemblyList.CreateFromXml(node);
            var onlyIf = node.Attributes["onlyif"]?.Value;
            return new CommonRuleDetails(methodSignature, isScoped, transform, inherit, copyReturn, inheritDenyList, onlyIf, assemblyList.AssemblyEntries);
        }

        private static IEnumerable<MethodSignatureInfo> GetInheritDenylist(XmlNode node)
        {
            var dontInherit = node.SelectNodes("dont-inherit");
            if (dontInherit == null)
            {
                return null;
            }
            var sigList = new List<MethodSignatureInfo>();
            foreach (XmlNode sigNode in dontInherit)
            {
                // Each dont-inherit child's text is parsed as a signature, and entries the parser
                // returns null for are dropped rather than failing the rule.
                var sig = MethodSignatureParser.ParseMethodSignature(sigNode.InnerText);
                if (sig == null)
                {
                    continue;
                }
                sigList.Add(sig);
            }

            return sigList;
        }

        internal void AddXAttributes(XElement xml)
        {
            // The written attributes omit onlyif and the scope flag; on reading, scope comes back
            // from the transform prefix.
            if (MethodSignature == null)
            {
                throw new System.ArgumentNullException(nameof(MethodSignature));
            }

            xml.Add(new XAttribute("signature", MethodSignature));
            xml.Add(new XAttribute("copyReturn", CopyReturn.ToString()));
            xml.Add(new XAttribute("transform", Transform));
            xml.Add(new XAttribute("inherit", Inherit.ToString()));
        }

        internal void AddXElements(XElement xml)
        {
            // Deny List
            if (InheritDenylist != null)
            {
                foreach (MethodSignatureInfo sig in InheritDenylist)
                {
                    var element = new XElement("dont-inherit", sig.GetSignature(false));
                    xml.Add(element);
                }
            }

            // Assembly List
            if (AssemblyEntries == null || AssemblyEntries.Count <= 0)
            {
                // No assembly entries
                return;
            }

            foreach (var entry in AssemblyEntries)
            {
                var asmNode = new XElement("assembly");

                asmNode.Add(new XAttribute("name", entry.Name));
                asmNode.Add(new XAttribute("minVersion", entry.MinVersion.ToString(4)));
                if (entry.MaxVersion != null)
                {
                    asmNode.Add(new XAttribute("maxVersion", entry.MaxVersion.ToString(4)));
                }
                xml.Add(asmNode);
            }
        }
    }
}
