/*
 * Base for instrumentation rules: it keeps a name, a rule type and a CommonRuleDetails, and
 * exposes the details' settings through read-only properties. Subclasses supply ActionCategory,
 * which prefixes the method signature to form ActionId. GetCommonInstrumentationXml turns these
 * values into the method element shared by all rule kinds.
 */
using DalteNo.Configurations.Utilities;
using DalteNo.Policy;
using System.Collections.Generic;
using System.Xml.Linq;

namespace LanlaTra.Instrumentation.Policy
{
    public abstract class Rule
    {
        public string Name { get; }
        /// <summary>
        /// The category and signature are joined by a single space, so category "C" and signature
        /// "S" give "C S".
        /// </summary>
        public string ActionId => ActionCategory + " " + RuleDetails.MethodSignature;
        public string MethodSignature => RuleDetails.MethodSignature;
        public abstract string ActionCategory { get; }
        public bool CopyReturn => RuleDetails.CopyReturn;
        public bool IsScoped => RuleDetails.IsScoped;
        public string Transform => RuleDetails.Transform;
        public bool Inherit => RuleDetails.Inherit;
        public IEnumerable<MethodSignatureInfo> InheritDenylist => RuleDetails.InheritDenylist;
        public MethodSignatureInfo SigInfo => RuleDetails.SigInfo;
        public RuleType RuleType { get; }

        protected CommonRuleDetails RuleDetails { get; }

        protected Rule(string name, string sig, RuleType ruleType, bool isScoped = true,
                               string transform = "", bool inherit = false, bool copyReturn = false,
                               IEnumerable<MethodSignatureInfo> inheritDenyList = null, string onlyIf = null,
                               IReadOnlyList<AssemblyEntry> assemblyEntries = null)
        {
            Name = SafeStringIntern.Intern(name);
            RuleType = ruleType;
            RuleDetails = new CommonRuleDetails(sig, isScoped, transform, inherit, copyReturn, inheritDenyList, onlyIf, assemblyEntries);
        }

        /// <summary>
        /// Builds a new CommonRuleDetails from the given one's original signature and settings, so
        /// the signature is parsed again and the rule holds its own instance. GetCommonRuleDetails
        /// returns that instance, not the one passed in.
        /// </summary>
        protected Rule(string name, RuleType ruleType, CommonRuleDetails ruleDetails)
            : this(name,
                   ruleDetails.OriginalMethodSignature,
                   ruleType,
                   ruleDetails.IsScoped,
                   ruleDetails.Transform,
                   ruleDetails.Inherit,
                   ruleDetails.CopyReturn,
                   ruleDetails.InheritDenylist,
                   ruleDetails.OnlyIf,
                   ruleDetails.AssemblyEntries)
        { }

        public CommonRuleDetails GetCommonRuleDetails() => RuleDetails;
        
        /// <summary>
        /// Adds actionId first, then the shared attributes, then the child elements. AddXAttributes
        /// throws ArgumentNullException when MethodSignature is null.
        /// </summary>
        public XElement GetCommonInstrumentationXml()
        {
            XElement xml = new XElement("method");
            xml.Add(new XAttribute("actionId", ActionId));
            RuleDetails.AddXAttributes(xml);
            RuleDetails.AddXElements(xml);

            return xml;
        }
    }
}
