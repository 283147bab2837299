using DalteNo.Settings;
using DalteNo.Utilities;
using System;
using System.Linq;
using System.Xml;

namespace DalteNo.Policy
{
    /// <summary>
    /// This class simply serves to split directives into a set of single rule objects organized by the engines
    /// that will implement the rule behavior. Each directive can therefore be a set of rules just as it will
    /// be a set of "directives" for the Engines to implement.
    /// </summary>
    public class Rule
    {
        public string Name { get; set; }
        public RuleType RuleType { get; set; }
        public string Id { get; set; }
        public bool Enabled { get; set; } = false;
        public string Metadata { get; set; }
        public string Description { get; set; }
        public Versions Versions { get; set; }
        protected CommonRuleDetails _ruleDetails;
        protected string _enforcement = Names.ENFORCEMENT_DEFAULT_JSON;
        public string Enforcement  {
            get { return _enforcement; }
            set {
                // We currently only enforce a value of "None" from Native sensors
                // All other values are treated like "Enabled", we just don't do
                // enforcement in native sensors.
                if (value?.ToLower().CompareTo(Names.ENFORCEMENT_NONE) != 0)
                {
                    _enforcement = Names.ENFORCEMENT_DEFAULT_JSON;
                }
                else
                {
                    _enforcement = value;
                }
            }
        }

        /// <summary>
        /// Leaves _ruleDetails null and Enforcement at the default.
        /// </summary>
        protected Rule()
        {
        }

        protected Rule(string name, RuleType ruleType, CommonRuleDetails commonDetails)
        {
            Name = name;
            RuleType = ruleType;
            _ruleDetails = commonDetails;
            Id = commonDetails.Id;
            Enabled = commonDetails.Enabled;
            Metadata = commonDetails.Metadata;
            Description = commonDetails.Description;
            Versions = commonDetails.Versions;
            // Assigned through the setter, so the normalization above applies.
            Enforcement = commonDetails.Enforcement;
        }

        public static Rule FromXml(XmlNode node)
        {
            var ruleType = GetRuleType(node);

            switch (ruleType)
            {
                default:
                    return null;
            }
        }

        /// <summary>
        /// Only "method" nodes with a non-empty type get a rule type. A type containing "SINK"
        /// anywhere (case-sensitive) is Protection and any other type is Assessment; everything
        /// else is Undefined.
        /// </summary>
        private static RuleType GetRuleType(XmlNode node)
        {
            if (node.Name.Equals("method"))
            {
                if (node.Attributes["type"] != null)
                {
                    var ruleType = node.Attributes["type"].Value;
                    if (!string.IsNullOrEmpty(ruleType))
                    {
                        if (ruleType.Contains("SINK"))
                            return RuleType.Protection;
                        else
                            return RuleType.Assessment;
                    }
                }
            }

            return RuleType.Undefined;
        }
    }
}
