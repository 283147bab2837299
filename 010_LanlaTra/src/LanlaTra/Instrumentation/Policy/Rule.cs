/*
 * Abstract base for policy rules, holding a name, a rule type and a CommonRuleDetails object whose
 * settings it exposes as pass-through properties. Subclasses supply ActionCategory, which combines
 * with the signature into ActionId. GetCommonInstrumentationXml emits a method element carrying
 * that id plus the shared attributes and child elements.
 */
using DalteNo.Policy;
using System.Collections.Generic;
using System.Xml.Linq;
using DalteNo.Configurations.Utilities;

namespace LanlaTra.Instrumentation.Policy
{
    public abstract class Rule
    {
        public abstract string ActionCategory { get; }
        protected CommonRuleDetails RuleDetails { get; }

        public RuleType RuleType { get; }

        public string Name { get; }

        // Alias to ActionCategory + ' ' + MethodSignature
        public string ActionId => ActionCategory + " " + RuleDetails.MethodSignature;

        public string MethodSignature => RuleDetails.MethodSignature;
        public bool CopyReturn => RuleDetails.CopyReturn;
        public bool IsScoped => RuleDetails.IsScoped;
        public string Transform => RuleDetails.Transform;
        public bool Inherit => RuleDetails.Inherit;
        public IEnumerable<MethodSignatureInfo> InheritDenylist => RuleDetails.InheritDenylist;
        public MethodSignatureInfo SigInfo => RuleDetails.SigInfo;

        protected Rule(string name, string sig, RuleType ruleType, bool isScoped = true, string transform = "", bool inherit = false, bool copyReturn = false, IEnumerable<MethodSignatureInfo> inheritDenyList = null, string onlyIf = null, IReadOnlyList<AssemblyEntry> assemblyEntries = null)
        {
            Name = SafeStringIntern.Intern(name);
            RuleDetails = new CommonRuleDetails(sig, isScoped, transform, inherit, copyReturn, inheritDenyList, onlyIf, assemblyEntries);
            RuleType = ruleType;
        }

        /// <summary>
        /// Does not keep the passed details object: it copies the object's fields into a new
        /// CommonRuleDetails, so the signature is parsed again from OriginalMethodSignature.
        /// </summary>
        protected Rule(string name, RuleType ruleType, CommonRuleDetails ruleDetails)
            : this(name, ruleDetails.OriginalMethodSignature, ruleType, ruleDetails.IsScoped, ruleDetails.Transform, ruleDetails.Inherit, ruleDetails.CopyReturn, ruleDetails.InheritDenylist, ruleDetails.OnlyIf, ruleDetails.AssemblyEntries)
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
            // Attributes go in before child elements; AddXAttributes throws if the signature is
            // null, and then no element is returned.
            RuleDetails.AddXAttributes(xml);
            RuleDetails.AddXElements(xml);
            return xml;
        }
    }
}
