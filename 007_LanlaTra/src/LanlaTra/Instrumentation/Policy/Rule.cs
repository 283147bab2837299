/*
 * Abstract base for policy rules: it holds a name, a rule type and a CommonRuleDetails object and
 * exposes the shared settings as pass-through properties. Subclasses supply ActionCategory, which
 * ActionId prefixes to the rebuilt signature, so a category "X" gives "X <signature>".
 * GetCommonInstrumentationXml turns the rule into a "method" element that carries actionId, then
 * the detail attributes, then the child elements.
 */
using DalteNo.Configurations.Utilities;
using DalteNo.Policy;
using DalteNo.Service;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace LanlaTra.Instrumentation.Policy
{
    /// <summary>
    /// The Base Rule for Policy rules
    /// </summary>
    public abstract class Rule
    {
        public abstract string ActionCategory { get; }

        public string ActionId => $"{ActionCategory} {RuleDetails.MethodSignature}";

        public string MethodSignature => RuleDetails.MethodSignature;

        public bool CopyReturn => RuleDetails.CopyReturn;

        public bool IsScoped => RuleDetails.IsScoped;

        public string Transform => RuleDetails.Transform;

        public bool Inherit => RuleDetails.Inherit;

        public IEnumerable<MethodSignatureInfo> InheritDenylist => RuleDetails.InheritDenylist;

        public MethodSignatureInfo SigInfo => RuleDetails.SigInfo;

        protected CommonRuleDetails RuleDetails { get; }

        public RuleType RuleType { get; }

        public string Name { get; }

        protected Rule(
            string name,
            string sig,
            RuleType ruleType,
            bool isScoped = true,
            string transform = "",
            bool inherit = false,
            bool copyReturn = false,
            IEnumerable<MethodSignatureInfo> inheritDenyList = null,
            string onlyIf = null,
            IReadOnlyList<AssemblyEntry> assemblyEntries = null
        )
        {
            Name = SafeStringIntern.Intern(name);
            RuleDetails = new CommonRuleDetails(sig, isScoped, transform, inherit, copyReturn, inheritDenyList, onlyIf, assemblyEntries);
            RuleType = ruleType;
        }
        /// <summary>
        /// Builds a fresh CommonRuleDetails from the given one's OriginalMethodSignature rather
        /// than storing that object, so the signature is parsed again. GetCommonRuleDetails returns
        /// this new instance, and a null ruleDetails throws when its members are read.
        /// </summary>
        protected Rule(
            string name,
            RuleType ruleType,
            CommonRuleDetails ruleDetails
        ) : this(
            name,
            ruleDetails.OriginalMethodSignature,
            ruleType,
            ruleDetails.IsScoped,
            ruleDetails.Transform,
            ruleDetails.Inherit,
            ruleDetails.CopyReturn,
            ruleDetails.InheritDenylist,
            ruleDetails.OnlyIf,
            ruleDetails.AssemblyEntries
        )
        {
        }

        public CommonRuleDetails GetCommonRuleDetails()
        {
            return RuleDetails;
        }

        public XElement GetCommonInstrumentationXml()
        {
            var xml = new XElement("method");

            xml.Add(new XAttribute("actionId", ActionId));
            // Attributes are added before child elements, and a null signature throws here before
            // any child element is written.
            RuleDetails.AddXAttributes(xml);
            RuleDetails.AddXElements(xml);

            return xml;
        }
    }
}
