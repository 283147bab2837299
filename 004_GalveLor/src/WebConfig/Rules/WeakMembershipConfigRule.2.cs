/*
 * Flags membership providers whose password and lockout parameters fall outside fixed limits.
 * Evaluate acts only on the application root file, only when the membership section has providers
 * and its raw XML passes the wrapper's node check. Each provider named in this file's membership
 * XML goes to AnalyzeMembershipProvider. That method gathers every weak parameter into one finding
 * per provider. The XML-only path only logs a warning.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Web.Configuration;
using DalteNo.TeamServerMessages.Finding;
using DalteNo.Utilities;

namespace GalveLor.WebConfig.Rules
{
    public class WeakMembershipConfigRule : BaseWebConfigRule
    {
        /// <summary>
        /// Parameter keys looked up in the provider's settings; the lookup is case-sensitive, so a
        /// key spelled with other casing is not found.
        /// </summary>
        public const string MaxInvalidPasswordAttempts = "maxInvalidPasswordAttempts";
        public const string MinRequiredNonAlphanumericCharacters = "minRequiredNonalphanumericCharacters";
        public const string MinRequiredPasswordLength = "minRequiredPasswordLength";
        public const string PasswordAttemptWindow = "passwordAttemptWindow";

        public WeakMembershipConfigRule()
            : base("weak-membership-config")
        {
        }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            MembershipSection membershipSection = webConfigWrapper.GetMembershipSection();
            if (webConfigWrapper.IsApplicationRootWebConfig() && membershipSection.Providers.Count > 0 &&
                webConfigWrapper.VerifyHasNode(membershipSection.SectionInformation.GetRawXml()))
            {
                string membershipSettings = webConfigWrapper.GetNodeInnerXml(SectionName.Membership);

                foreach (ProviderSettings providerSettings in membershipSection.Providers)
                {
                    // A plain substring test on the membership section's inner XML, so a provider
                    // is analyzed whenever its name appears anywhere in that text, even inside
                    // another name.
                    if (membershipSettings.Contains(providerSettings.Name))
                    {
                        AnalyzeMembershipProvider(webConfigWrapper, result, providerSettings, membershipSection);
                    }
                }
            }
        }

        /// <summary>
        /// Thresholds: more than 5 invalid attempts, fewer than 1 non-alphanumeric character, a
        /// length under 8, or a window under 30. Example: a length of 6 and 10 attempts give one
        /// finding with MaxInvalidPasswordAttempts 10, MinRequiredPasswordLength 6 and
        /// ProviderName.
        /// </summary>
        private static void AnalyzeMembershipProvider(WebConfigWrapper webConfigWrapper, List<FindingDTM> result, ProviderSettings providerSettings, MembershipSection membershipSection)
        {
            var securitySettings = new Dictionary<string, string>();

            int attemptsCount;
            if (GetMembershipConfigValue(providerSettings.Parameters, MaxInvalidPasswordAttempts, out attemptsCount) && attemptsCount > 5)
            {
                securitySettings.Add("MaxInvalidPasswordAttempts", attemptsCount.ToString());
            }

            attemptsCount = 0;
            if (GetMembershipConfigValue(providerSettings.Parameters, MinRequiredNonAlphanumericCharacters, out attemptsCount) && attemptsCount < 1)
            {
                securitySettings.Add("MinRequiredNonAlphanumericCharacters", attemptsCount.ToString());
            }

            if (GetMembershipConfigValue(providerSettings.Parameters, MinRequiredPasswordLength, out attemptsCount) && attemptsCount < 8)
            {
                securitySettings.Add("MinRequiredPasswordLength", attemptsCount.ToString());
            }

            if (GetMembershipConfigValue(providerSettings.Parameters, PasswordAttemptWindow, out attemptsCount) && attemptsCount < 30)
            {
                securitySettings.Add("PasswordAttemptWindow", attemptsCount.ToString());
            }

            // Nothing is reported for a provider whose parameters are all absent, unparsable or
            // within the limits.
            if (securitySettings.Count > 0)
            {
                string snippet = webConfigWrapper.CreateSnippet(membershipSection.SectionInformation.GetRawXml());
                var finding = BaseWebConfigRule.CreateFinding("weak-membership-config", webConfigWrapper, snippet);
                foreach (KeyValuePair<string, string> entry in securitySettings)
                {
                    finding.Properties.Add(entry.Key, entry.Value);
                }

                finding.Properties.Add("ProviderName", providerSettings.Name);
                result.Add(finding);
            }
        }

        /// <summary>
        /// Returns true only when the key is found in AllKeys by an ordinal match and its value
        /// parses as an int; otherwise value is left at 0, as it also is after a failed TryParse.
        /// </summary>
        private static bool GetMembershipConfigValue(NameValueCollection config, string configKey, out int value)
        {
            bool result = false;
            value = 0;
            var keys = new List<string>(config.AllKeys);
            if (keys.Contains(configKey))
            {
                result = int.TryParse(config[configKey], out value);
            }

            return result;
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            // No findings come from this path.
            Logging.LogWarning("EvaluateWithOnlyXml not implemented for weak membership rules.");
        }
    }
}
