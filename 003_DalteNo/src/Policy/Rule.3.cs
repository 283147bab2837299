/*
 * Abstract base for policy rules. Each rule keeps its own name and rule type, and every other
 * setting lives in a CommonRuleDetails object exposed through pass-through properties.
 */
using DalteNo.Utilities;
using System.Collections.Generic;
using System.Xml.Linq;

namespace DalteNo.Policy
{
    public abstract class Rule
    {
        /// <summary>
        /// Subclasses such as CallbackMethodRule read this directly when writing XML.
        /// </summary>
        protected CommonRuleDetails _ruleDetails;
        public RuleType RuleType { get; }
        public string Name { get; }
        public int ActionId => _ruleDetails.ActionId;
        public string MethodSignature => _ruleDetails.MethodSignature;
        public bool CopyReturn => _ruleDetails.CopyReturn;
        public bool EnterOnly => _ruleDetails.EnterOnly;
        public bool IsScoped => _ruleDetails.IsScoped;
        public bool Inherit => _ruleDetails.Inherit;
        public IEnumerable<MethodSignatureInfo> InheritBlacklist => _ruleDetails.InheritBlacklist;
        public MethodSignatureInfo SigInfo => _ruleDetails.SigInfo;

        /// <summary>
        /// Writes through to the details object, so rules built on the same CommonRuleDetails
        /// instance by the third constructor switch on and off together.
        /// </summary>
        public bool Enabled
        {
            get => _ruleDetails.Enabled;
            set => _ruleDetails.Enabled = value;
        }

        /// <summary>
        /// Passing -1 as actionId makes CommonRuleDetails assign a new id.
        /// </summary>
        protected Rule(string name, string sig, RuleType ruleType, int actionId)
        {
            Name = name;
            RuleType = ruleType;
            _ruleDetails = new CommonRuleDetails(sig, actionId);
        }

        protected Rule(string name, string sig, RuleType ruleType, bool enterOnly, bool isScoped, bool inherit = false, int actionId = -1)
        {
            Name = name;
            RuleType = ruleType;
            _ruleDetails = new CommonRuleDetails(sig, actionId: actionId, enabled: true, enterOnly: enterOnly, isScoped: isScoped, inherit: inherit);
        }

        protected Rule(string name, RuleType ruleType, CommonRuleDetails ruleDetails)
        {
            Name = name;
            RuleType = ruleType;
            _ruleDetails = ruleDetails;
        }

        public CommonRuleDetails GetCommonRuleDetails()
        {
            return _ruleDetails;
        }

        /// <summary>
        /// Produces an unnamed method element that holds only the shared attributes and
        /// dont-inherit children. CallbackMethodRule.ToXElement adds name, target and source on top
        /// of these.
        /// </summary>
        public XElement GetCommonInstrumentationXml()
        {
            var methodNode = new XElement("method");

            _ruleDetails.AddXAttributes(methodNode);
            _ruleDetails.AddXElements(methodNode);

            return methodNode;
        }
    }
}
