/*
 * Checks each membership provider entry against four password-policy limits. It returns one
 * finding per provider that fails at least one limit, and that finding carries the failing
 * attributes and the provider name as properties. It returns null when no provider fails.
 */
using System.Collections.Generic;
using System.Xml;
using LanlaTra.Model.Trace;
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.ConfigFile;

namespace EvraRel.Assess.FileAnalysis.Rules.ConfigRules
{
    public class WeakMembershipConfigRule : IConfigFileRule
    {
        public string Id { get { return "weak-membership-config"; } }

        private readonly IConfigVulnerabilityBuilder _builder;

        public WeakMembershipConfigRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            IConfigSection configSection = webConfig.GetConfigSection(SectionName.Membership);
            if (configSection != null)
                if (configSection.Node?.SelectNodes("providers/add") is XmlNodeList xmlNodeList)
                {
                    List<FindingSensors> findingSensorsList = null;
                    foreach (XmlNode xmlNode1 in xmlNodeList)
                    {
                        // A fresh dictionary for each provider, so one provider's failing
                        // attributes never show up in another provider's finding.
                        Dictionary<string, string> keyValuePairs = new Dictionary<string, string>();
                        int result;
                        // Attributes that are absent or not whole numbers, such as "ten", are
                        // skipped and never count as a failure. The same skipping applies to the
                        // other three checks.
                        if (xmlNode1.SelectSingleNode("@maxInvalidPasswordAttempts") is XmlNode xmlNode2 &&
                            int.TryParse(xmlNode2.Value, out result))
                        {
                            // More than 5 attempts fails. A value of 5 passes, and 6 is recorded
                            // under the attribute name maxInvalidPasswordAttempts.
                            if (result > 5)
                                keyValuePairs.Add(xmlNode2.Name, xmlNode2.Value);
                        }

                        if (xmlNode1.SelectSingleNode("@minRequiredNonalphanumericCharacters") is XmlNode xmlNode3 &&
                            int.TryParse(xmlNode3.Value, out result))
                        {
                            // Fails only at 0 or below, so any provider that requires at least one
                            // non-alphanumeric character passes.
                            if (result < 1)
                                keyValuePairs.Add(xmlNode3.Name, xmlNode3.Value);
                        }

                        if (xmlNode1.SelectSingleNode("@minRequiredPasswordLength") is XmlNode xmlNode4 &&
                            int.TryParse(xmlNode4.Value, out result))
                        {
                            // Lengths 0 to 7 fail and 8 passes. For example,
                            // minRequiredPasswordLength="6" is recorded with the text value "6".
                            if (result < 8)
                                keyValuePairs.Add(xmlNode4.Name, xmlNode4.Value);
                        }

                        if (xmlNode1.SelectSingleNode("@passwordAttemptWindow") is XmlNode xmlNode5 &&
                            int.TryParse(xmlNode5.Value, out result))
                        {
                            // A window under 30 fails, so passwordAttemptWindow="10" is recorded
                            // and "30" is not.
                            if (result < 30)
                                keyValuePairs.Add(xmlNode5.Name, xmlNode5.Value);
                        }

                        if (keyValuePairs.Count > 0)
                        {
                            FindingSensors findingSensors = _builder.Build(Id, webConfig, configSection);
                            // Properties is replaced with this provider's dictionary. For example,
                            // maxInvalidPasswordAttempts="10" and minRequiredPasswordLength="6"
                            // leave those two entries plus ProviderName.
                            findingSensors.Properties = keyValuePairs;

                            // The four keys above are fixed attribute names, so adding
                            // ProviderName cannot collide with them. The value is null when the
                            // entry has no name attribute.
                            findingSensors.Properties.Add("ProviderName", xmlNode1.SelectSingleNode("@name")?.Value);
                            Append(ref findingSensorsList, findingSensors);
                        }
                    }

                    // Null when every provider entry passes all four checks.
                    return findingSensorsList;
                }

            return null;
        }

        private static void Append(ref List<FindingSensors> x, FindingSensors findingSensors)
        {
            if (x == null)
                x = new List<FindingSensors>();

            x.Add(findingSensors);
        }
    }
}
