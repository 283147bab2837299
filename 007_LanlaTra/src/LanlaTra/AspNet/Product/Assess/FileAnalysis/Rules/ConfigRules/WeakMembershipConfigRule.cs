/*
 * Reports membership providers whose lockout or password settings fall outside fixed limits.
 * Evaluate reads the membership section and goes over each providers/add entry. For each entry it
 * builds a finding and tests up to four numeric attributes. Each attribute outside its limit is
 * recorded under its own name in the finding's Properties. A finding is kept only if at least one
 * attribute failed, and then the provider's name is added. The result holds one finding per
 * flagged provider, or null if none.
 */
using System.Collections.Generic;
using System.Xml;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.Model.Trace;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules
{
    /// <summary>
    /// Checks to see if membership provider wasn't configured weakly.
    /// Sub-rules:
    /// maxInvalidPasswordAttempts less than or equal to 5
    /// minRequiredNonalphanumericCharacters greater than or equal to 1
    /// minRequiredPasswordLength greater than or equal to 8
    /// passwordAttemptWindow greater than or equal to 30
    /// </summary>
    public class WeakMembershipConfigRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder _builder;

        public string Id { get; } = "weak-membership-config";

        public bool AppliesToLocations { get; } = false;

        public WeakMembershipConfigRule(IConfigVulnerabilityBuilder builder)
        {
            _builder = builder;
        }

        public List<FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            // The loop returns on its first pass, so only the section that GetConfigSection
            // returns is examined. A null section gives null.
            IConfigSection current = webConfig.GetConfigSection(SectionName.Membership);
            while (current != null)
            {
                // This is a relative XPath query for add elements under providers. A section
                // without them yields an empty list, so the loop does nothing and the result stays
                // null.
                XmlNodeList membershipProviders = current.Node?.SelectNodes("providers/add");
                List<FindingSensors> findingSensorsList = null;
                if (membershipProviders != null)
                {
                    foreach (XmlNode node in membershipProviders)
                    {
                        bool hasVulnAttribute = false;
                        // A finding is built for every provider before any check runs. The checks
                        // below fill its Properties, and it is dropped unless hasVulnAttribute
                        // becomes true.
                        FindingSensors sensors = _builder.Build(Id, webConfig, current);

                        // An absent attribute skips the check. A value that does not parse as an
                        // int is also skipped, so "ten" is never flagged. For example, "10" is
                        // above 5 and is recorded as maxInvalidPasswordAttempts=10, while "5"
                        // passes.
                        if (node.SelectSingleNode("@maxInvalidPasswordAttempts") is XmlNode maxInvalidPasswordAttempts)
                        {
                            if (int.TryParse(maxInvalidPasswordAttempts.Value, out int tempVal))
                            {
                                if (tempVal > 5)
                                {
                                    sensors.Properties.Add(maxInvalidPasswordAttempts.Name, maxInvalidPasswordAttempts.Value);
                                    hasVulnAttribute = true;
                                }
                            }
                        }

                        // Only 0 or a negative count is flagged; for example, "0" is recorded and
                        // "1" passes.
                        if (node.SelectSingleNode("@minRequiredNonalphanumericCharacters") is XmlNode minNonAlphaNumericChars)
                        {
                            if (int.TryParse(minNonAlphaNumericChars.Value, out int tempVal))
                            {
                                if (tempVal < 1)
                                {
                                    sensors.Properties.Add(minNonAlphaNumericChars.Name, minNonAlphaNumericChars.Value);
                                    hasVulnAttribute = true;
                                }
                            }
                        }

                        // Lengths of 7 or less are flagged; for example, "6" is recorded and "8"
                        // passes.
                        if (node.SelectSingleNode("@minRequiredPasswordLength") is XmlNode minPasswordLength)
                        {
                            if (int.TryParse(minPasswordLength.Value, out int tempVal))
                            {
                                if (tempVal < 8)
                                {
                                    sensors.Properties.Add(minPasswordLength.Name, minPasswordLength.Value);
                                    hasVulnAttribute = true;
                                }
                            }
                        }

                        // Windows below 30 are flagged; for example, "10" is recorded and "30"
                        // passes.
                        if (node.SelectSingleNode("@passwordAttemptWindow") is XmlNode passwordAttemptWindow)
                        {
                            if (int.TryParse(passwordAttemptWindow.Value, out int tempVal))
                            {
                                if (tempVal < 30)
                                {
                                    sensors.Properties.Add(passwordAttemptWindow.Name, passwordAttemptWindow.Value);
                                    hasVulnAttribute = true;
                                }
                            }
                        }

                        // ProviderName is added only to findings that are kept. It is null when
                        // the add element has no name attribute.
                        if (hasVulnAttribute)
                        {
                            XmlNode nameAtt = node.SelectSingleNode("@name");
                            sensors.Properties.Add("ProviderName", nameAtt != null ? nameAtt.Value : null);
                            AddFinding(ref findingSensorsList, sensors);
                        }
                    }
                }
                return findingSensorsList;
            }
            return null;
        }

        /// <summary>
        /// The list is created on the first kept finding and assigned back through ref, so Evaluate
        /// returns null when no provider was flagged.
        /// </summary>
        private static void AddFinding(ref List<FindingSensors> findingList, FindingSensors finding)
        {
            if (findingList == null)
            {
                findingList = new List<FindingSensors>();
            }

            findingList.Add(finding);
        }
    }
}
