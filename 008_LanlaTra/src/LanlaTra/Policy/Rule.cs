/*
 * Abstract base for every rule: it owns one CommonRuleDetails and exposes its fields through
 * read-only forwarding properties, while subclasses supply ActionCategory.
 * GetCommonInstrumentationXml turns those details into a method element that forms the common part
 * of a rule's instrumentation output.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using DalteNo.Policy;

namespace LanlaTra.Policy
{
    /// <summary>
    /// Base class for all rule types. Rules can be deserialized from XML instrumentation spec.
    /// </summary>
    public abstract class Rule
    {
        protected CommonRuleDetails RuleDetails { get; }
        public RuleType RuleType { get; }
        public string Name { get; }
        /// <summary>
        /// For example, an ActionCategory of "X" with signature "S" gives "X S"; the signature here
        /// is the one rendered from SigInfo, not the original text.
        /// </summary>
        public string ActionId => ActionCategory + " " + RuleDetails.MethodSignature;
        public string MethodSignature => RuleDetails.MethodSignature;
        public bool CopyReturn => RuleDetails.CopyReturn;
        public bool IsScoped => RuleDetails.IsScoped;
        public string Transform => RuleDetails.Transform;
        public bool Inherit => RuleDetails.Inherit;
        public IEnumerable<MethodSignatureInfo> InheritDenylist => RuleDetails.InheritDenylist;
        public MethodSignatureInfo SigInfo => RuleDetails.SigInfo;
        public abstract string ActionCategory { get; }

        protected Rule(
            string name,
            string sig,
            RuleType ruleType,
            bool isScoped = true,
            string transform = "",
            bool inherit = false,
            bool copyReturn = false,
            IEnumerable<MethodSignatureInfo> inheritDenyList = null,
            string onlyIf = null)
        {
            Name = name;
            RuleDetails = new CommonRuleDetails(
                sig: sig,
                isScoped: isScoped,
                transform: transform,
                inherit: inherit,
                copyReturn: copyReturn,
                inheritDenyList: inheritDenyList,
                onlyIf: onlyIf);
            RuleType = ruleType;
        }

        /// <summary>
        /// Copies the given details field by field into a new CommonRuleDetails and re-parses
        /// OriginalMethodSignature, so later changes to the passed object's OnlyIf are not seen by
        /// this rule.
        /// </summary>
        protected Rule(string name, RuleType ruleType, CommonRuleDetails ruleDetails) : this(
            name: name,
            sig: ruleDetails.OriginalMethodSignature,
            ruleType: ruleType,
            isScoped: ruleDetails.IsScoped,
            transform: ruleDetails.Transform,
            inherit: ruleDetails.Inherit,
            copyReturn: ruleDetails.CopyReturn,
            inheritDenyList: ruleDetails.InheritDenylist,
            onlyIf: ruleDetails.OnlyIf) { }

        public CommonRuleDetails GetCommonRuleDetails()
        {
            return RuleDetails;
        }

        public XElement GetCommonInstrumentationXml()
        {
            var xml = new XElement("method");

            // actionId is added first so it leads the attribute list; the deny-list children and
            // the remaining attributes follow, and AddXAttributes throws if the signature did not
            // parse.
            xml.Add(new XAttribute("actionId", ActionId));

            RuleDetails.AddXElements(xml);

            RuleDetails.AddXAttributes(xml);

            return xml;
        }
    }
}
