/*
 * Base of all signature rules: it holds a name, a rule type and one CommonRuleDetails instance,
 * forwards the detail properties to it, and renders the shared method element of the
 * instrumentation XML.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using DalteNo.Policy;

namespace LanlaTra.Policy
{
    public abstract class Rule 
    {
        public RuleType RuleType { get; }
        public abstract string ActionCategory { get; }
        public string Name { get; }
        /// <summary>
        /// Category and signature are joined by one space; a null signature interpolates as empty
        /// text, leaving the category and a trailing space.
        /// </summary>
        public string ActionId => $"{ActionCategory} {RuleDetails.MethodSignature}";

        protected CommonRuleDetails RuleDetails { get; }

        public string MethodSignature => RuleDetails.MethodSignature;
        public bool CopyReturn => RuleDetails.CopyReturn;
        public bool EnterOnly => RuleDetails.EnterOnly;
        public bool IsScoped => RuleDetails.IsScoped;
        public bool Inherit => RuleDetails.Inherit;
        public IEnumerable<MethodSignatureInfo> InheritDenylist => RuleDetails.InheritDenylist;
        public MethodSignatureInfo SigInfo => RuleDetails.SigInfo;

        protected Rule(string name, string sig, RuleType ruleType)
        {
            Name = name;
            RuleType = ruleType;
            RuleDetails=new CommonRuleDetails(sig);
        }
        protected Rule(string name, string sig, RuleType ruleType, bool enterOnly, bool isScoped, bool inherit = false)
        {
            Name = name;
            RuleType = ruleType;
            RuleDetails = new CommonRuleDetails(sig,enterOnly,isScoped, inherit);
        }

        /// <summary>
        /// Stores the given details object by reference, so rules built from the same instance
        /// share it.
        /// </summary>
        protected Rule(string name, RuleType ruleType, CommonRuleDetails ruleDetails)
        {
            Name = name;
            RuleType = ruleType;
            RuleDetails = ruleDetails;
        }
        
        public CommonRuleDetails GetCommonRuleDetails()
        {
            return RuleDetails;
        }

        public XElement GetCommonInstrumentationXml()
        {
            // Attributes come out in the order actionId, signature, copyReturn, enterOnly,
            // inherit, scoped, followed by any dont-inherit children.
            var xml=new XElement("method");
            xml.Add(new XAttribute("actionId", ActionId));
            RuleDetails.AddXAttributes(xml);
            RuleDetails.AddXElements(xml);
            return xml;
        }

    }
}
