/*
 * Reports a connectionStrings section that holds credentials in readable form. Evaluate skips a
 * protected section and requires the section's own raw XML to contain an add element. It then
 * scans every connection string in the section with SnippetUtil.PasswordRegex. On the first match
 * it adds one finding whose snippet is built from the section's raw XML.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding;
using System.Configuration;
using DalteNo.Logs;
using DalteNo.Utils;

namespace GalveLor.WebConfig.Rules
{
    public class PlaintextConnStringsRule : BaseWebConfigRule
    {
        public PlaintextConnStringsRule() : base("plaintext-conn-strings") { }

        public override bool AppliesToLocations() {
            return true;
        }
        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var connectionStringsSection = webConfigWrapper.GetConnectionStringsSection();
            var rawXml = connectionStringsSection.SectionInformation.GetRawXml();
            // IsProtected is true when the section is encrypted through protected configuration,
            // so its stored text is not plain.
            if (!connectionStringsSection.SectionInformation.IsProtected)
            {
                // Requiring "<add" in this section's raw XML restricts the finding to a file that
                // declares entries itself. A null or empty raw XML stops the check.
                if (!string.IsNullOrEmpty(rawXml) && rawXml.Contains("<add"))
                {
                    if (HasCredentialsInConnString(connectionStringsSection))
                    {
                        var configFileText = webConfigWrapper.CreateSnippet(rawXml);
                        result.Add(CreateFinding("plaintext-conn-strings", webConfigWrapper, configFileText));
                    }
                }
            }
        }
        /// <summary>
        /// Returns true as soon as any connection string in the section's collection matches
        /// PasswordRegex. It returns false when none match, including when the collection is empty.
        /// </summary>
        private static bool HasCredentialsInConnString(ConnectionStringsSection connStrings)
        {
            foreach (ConnectionStringSettings cs in connStrings.ConnectionStrings)
            {
                if (SnippetUtil.PasswordRegex.IsMatch(cs.ConnectionString))
                {
                    return true;
                }
            }
            return false;
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            Logging.LogWarning("EvaluteWithOnlyXml not implemented for plaintext conn strings rule.");
        }
    }
}
