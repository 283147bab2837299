/*
 * Reports one finding for the connectionStrings section when it is not encrypted and any of its
 * add entries has a connectionString that names a password. Evaluate looks only at the section the
 * file resolves to, not its parents. It checks the first child for encryption, then passes each
 * child to IsMatch, which pulls out the connectionString attribute and tests it with the shared
 * regex.
 */
using EvraRel.Assess.FileAnalysis.Builders;
using EvraRel.Assess.FileAnalysis.ConfigFile;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;

namespace EvraRel.Assess.FileAnalysis.Rules.ConfigRules
{
    // Checks if connection strings is encrypted, otherwise checks if the connection string contains a password
    public class PlaintextConnectionStringRule : IConfigFileRule
    {
        private readonly IConfigVulnerabilityBuilder builder;

        public string Id => "plaintext-conn-strings";

        public PlaintextConnectionStringRule(IConfigVulnerabilityBuilder builder)
        {
            this.builder = builder;
        }

        public List<Sensors.Model.Trace.FindingSensors> Evaluate(IWebConfigFile webConfig)
        {
            var configSection = webConfig.GetConfigSection(SectionName.ConnectionStrings);

            if (configSection == null)
            {
                return null;
            }

            var node = configSection.Node;

            if (node.FirstChild == null)
            {
                return null;
            }

            // Only the first child is tested; when it is an EncryptedData element, the whole
            // section counts as encrypted and no entry is scanned.
            if (IsEncrypted(node.FirstChild))
            {
                return null;
            }

            // The first matching entry produces the single finding, and later entries are not
            // examined.
            foreach (XmlNode childNode in node.ChildNodes)
            {
                if (IsMatch(childNode))
                {
                    return new List<Sensors.Model.Trace.FindingSensors>
                    {
                        builder.Build(Id, webConfig, configSection)
                    };
                }
            }
            return null;
        }

        private bool IsEncrypted(XmlNode node)
        {
            return string.Equals("EncryptedData", node.Name, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches password or pwd, optional spaces, an equals sign, an optional quote and at least
        /// one character, followed by a quote, a non-word character or a semicolon. For example,
        /// Password=abc; matches, while User Id=sa has no key to match.
        /// </summary>
        private static readonly Regex regex = new Regex(@"(password|pwd)(\s?)+=(\s?)+(""?).+?(""|\W|;)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private bool IsMatch(XmlNode childNode)
        {
            // Look for connection string attribute values that match
            if (!string.Equals("add", childNode.Name, System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string connString = null;
            foreach (XmlAttribute attribute in childNode.Attributes)
            {
                if (string.Equals("connectionString", attribute.Name, System.StringComparison.OrdinalIgnoreCase))
                {
                    connString = attribute.Value;
                    break;
                }
            }

            if (string.IsNullOrEmpty(connString))
            {
                return false;
            }

            // If we find "password" or "pwd" in the connection string it's a vuln
            return regex.IsMatch(connString);
        }
    }
}
