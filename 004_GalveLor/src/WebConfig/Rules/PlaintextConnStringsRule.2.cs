/*
 * Reports connection strings that look like they hold a password while stored unencrypted. Only
 * Evaluate does the work; the XML-only path logs a warning and adds nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.TeamServerMessages.Finding;
using System.Configuration;

namespace GalveLor.WebConfig.Rules
{
    public class PlaintextConnStringsRule : BaseWebConfigRule
    {
        public PlaintextConnStringsRule() : base("plaintext-conn-strings")
        {
        }

        public override bool AppliesToLocations()
        {
            return true;
        }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            ConnectionStringsSection connStringsSection = webConfigWrapper.GetConnectionStringsSection();
            string rawXml = connStringsSection.SectionInformation.GetRawXml();
            // Four conditions must all hold: the section is not protected, this file's raw XML
            // exists and contains an "<add" entry, and some connection string matches the password
            // pattern.
            if (!connStringsSection.SectionInformation.IsProtected && !String.IsNullOrEmpty(rawXml) && rawXml.Contains("<add") && DoesConnectionStringContainPassword(connStringsSection) )
            {
                string snippet = webConfigWrapper.CreateSnippet(rawXml);
                FindingDTM finding = BaseWebConfigRule.CreateFinding("plaintext-conn-strings", webConfigWrapper, snippet);
                result.Add(finding);
            }
        }

        private static bool DoesConnectionStringContainPassword(ConnectionStringsSection connStringsSection)
        {
            // Scans every entry in the section's collection and returns true on the first string
            // that matches the shared password pattern. An empty collection returns false.
            foreach (ConnectionStringSettings connectionString in connStringsSection.ConnectionStrings)
            {
                if (SnippetUtil._passwordRegex.IsMatch(connectionString.ConnectionString))
                {
                    return true;
                }
            }

            return false;
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            // This path is not supported; it only logs a warning.
            DalteNo.Logs.Logging.LogWarning("EvaluteWithOnlyXml not implemented for plaintext conn strings rule.");
        }
    }
}
