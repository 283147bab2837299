/*
 * Abstract base that holds a rule's name, its RuleType and a CommonRuleDetails object; most public
 * properties just read through to that details object. Two constructors build new details from a
 * signature and flags. The third stores a details object it is given, without copying it.
 * GetCommonInstrumentationXml serialises only those shared details into a "method" element.
 */
using System.Xml.Linq;
using DalteNo.Policy.Dataflow;
using System.Collections.Generic;

namespace DalteNo.Policy
{
    public abstract class Rule
    {
        private readonly CommonRuleDetails _RuleDetails;
        protected CommonRuleDetails RuleDetails { get { return _RuleDetails; } }
        private readonly RuleType _ruleType;
        public RuleType RuleType { get { return _ruleType; } }
        private readonly string _name;
        public string Name { get { return _name; } }
        /// <summary>
        /// ActionId, signature, flags, inherit blacklist and SigInfo all come straight from
        /// RuleDetails, so they change if the details change.
        /// </summary>
        public int ActionId { get { return RuleDetails.ActionId; } }
        public string MethodSignature { get { return RuleDetails.MethodSignature; } }
        public bool CopyReturn { get { return RuleDetails.CopyReturn; } }
        public bool EnterOnly { get { return RuleDetails.EnterOnly; } }
        public bool IsScoped { get { return RuleDetails.IsScoped; } }
        public bool Inherit { get { return RuleDetails.Inherit; } }
        public IEnumerable<MethodSignatureInfo> InheritBlacklist
        {
            get { return RuleDetails.InheritBlacklist; }
        }
        public MethodSignatureInfo SigInfo { get { return RuleDetails.SigInfo; } }

        /// <summary>
        /// The setter writes into the details object, so any holder of that same instance,
        /// including callers of GetCommonRuleDetails, sees the new value.
        /// </summary>
        public bool Enabled { get { return RuleDetails.Enabled; } set { RuleDetails.Enabled = value; } }

        /// <summary>
        /// Delegates with enterOnly false, isScoped true and inherit false.
        /// </summary>
        protected Rule(string name, string sig, RuleType ruleType, int actionId) :
            this(name, sig, ruleType, false, true, false, actionId)
        {
        }

        protected Rule(string name, string sig, RuleType ruleType, bool enterOnly, bool isScoped, bool inherit = false, int actionId = -1)
        {
            _name = name;
            _ruleType = ruleType;
            _RuleDetails = new CommonRuleDetails(sig, actionId, true, enterOnly, isScoped, inherit);
        }

        protected Rule(string name, RuleType ruleType, CommonRuleDetails ruleDetails)
        {
            _name = name;
            _ruleType = ruleType;
            // The caller's details instance is kept by reference, so it stays shared with the
            // caller.
            _RuleDetails = ruleDetails;
        }

        /// <summary>
        /// Returns the internal instance itself, not a copy.
        /// </summary>
        public CommonRuleDetails GetCommonRuleDetails()
        {
            return RuleDetails;
        }

        /// <summary>
        /// Unlike a subclass's own XML, this carries no name, target or source attributes, only the
        /// common and child elements from the details.
        /// </summary>
        public XElement GetCommonInstrumentationXml()
        {
            XElement methodElement = new XElement("method");
            RuleDetails.AddCommonElements(methodElement);
            RuleDetails.AddChildElements(methodElement);
            return methodElement;
        }
    }
}
