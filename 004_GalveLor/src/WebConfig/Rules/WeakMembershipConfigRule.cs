using System.Configuration;
using System.Linq;
using DalteNo;
using DalteNo.TeamServerMessages.Finding;
#if NET451
using System;
using DalteNo.Logs;
using GalveLor.WebConfig;
using GalveLor.WebConfig.Rules;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web.Configuration;
#endif
namespace GalveLor.WebConfig.Rules
{
    /// <summary>
    /// Finds insecure membership provider settings
    /// </summary>
    public class WeakMembershipConfigRule : BaseWebConfigRule
    {
        #region Public Constants

        public const string MaxInvalidPasswordAttempts = "maxInvalidPasswordAttempts";
        public const string MinRequiredNonAlphanumericCharacters = "minRequiredNonalphanumericCharacters";
        public const string MinRequiredPasswordLength = "minRequiredPasswordLength";
        public const string PasswordAttemptWindow = "passwordAttemptWindow";

        #endregion Public Constants

#if NET451
        #region Constructors

        public WeakMembershipConfigRule()
            : base("weak-membership-config")
        {
        }

        #endregion Constructors

        #region Public Methods and Operators

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            // Get membership provider settings from web.config
            var membershipSection = webConfigWrapper.GetMembershipSection();

            if (webConfigWrapper.IsApplicationRootWebConfig())
            {
                // if we do not have any provider configured, we have nothing to look at
                if (membershipSection.Providers.Count > 0 &&
                    webConfigWrapper.VerifyHasNode(membershipSection.SectionInformation.GetRawXml()))
                {
                    var membershipConfig = webConfigWrapper.GetNodeInnerXml(SectionName.Membership);

                    foreach (ProviderSettings provider in membershipSection.Providers)
                    {
                        // making sure only membership nodes are affected
                        if (membershipConfig.Contains(provider.Name))
                        {
                            CheckPasswordConfig(webConfigWrapper, result, provider, membershipSection);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Determines if the NameValueCollection has an existing key with an integer value
        /// </summary>
        /// <param name="parameters"> The parameter list to evaluate</param>
        /// <param name="settingName">The key to look for</param>
        /// <param name="settingValue">The output value of the key in the Name value collection</param>
        /// <returns>returns true if key was found and its value could be parsed as an integer</returns>
        private static bool CheckHasSettingInParams(NameValueCollection parameters, string settingName, out int settingValue)
        {
            // Setting param value to default of 0
            settingValue = 0;
            
            // Determine if the Key is present
            if (new List<string>(parameters.AllKeys).Contains(settingName) && int.TryParse(parameters[settingName], out settingValue))
            {
                return true;
            }

            return false;
        }

        #endregion Public Methods and Operators

        private static void CheckPasswordConfig
            (WebConfigWrapper webConfigWrapper, List<FindingDTM> result, ProviderSettings provider, MembershipSection membership)
        {
            var finding = new Dictionary<string, string>();
            int providerValue;
            if (CheckHasSettingInParams(provider.Parameters, MaxInvalidPasswordAttempts, out providerValue))
            {
                if (providerValue > 5)
                {
                    finding.Add("MaxInvalidPasswordAttempts", providerValue.ToString());
                }
            }

            providerValue = 0;
            if (CheckHasSettingInParams(provider.Parameters, MinRequiredNonAlphanumericCharacters, out providerValue))
            {
                if (providerValue < 1)
                {
                    finding.Add("MinRequiredNonAlphanumericCharacters", providerValue.ToString());
                }
            }

            if (CheckHasSettingInParams(provider.Parameters, MinRequiredPasswordLength, out providerValue))
            {
                if (providerValue < 8)
                {
                    finding.Add("MinRequiredPasswordLength", providerValue.ToString());
                }
            }

            if (CheckHasSettingInParams(provider.Parameters, PasswordAttemptWindow, out providerValue))
            {
                if (providerValue < 30)
                {
                    finding.Add("PasswordAttemptWindow", providerValue.ToString());
                }
            }

            if (finding.Count > 0)
            {
                var cursedSnippet = webConfigWrapper.CreateSnippet(membership.SectionInformation.GetRawXml());

                var overFlowFinding = CreateFinding("weak-membership-config", webConfigWrapper, cursedSnippet);

                foreach (var haunting in finding)
                {
                    overFlowFinding.Properties.Add(haunting.Key, haunting.Value);
                }

                overFlowFinding.Properties.Add("ProviderName", provider.Name);

                result.Add(overFlowFinding);
            }
        }
  
        /// <summary>
        /// Evaluates the rule using only the XML of the config file.
        /// </summary>
        /// <param name="webConfigWrapper">
        /// The web config wrapper.
        /// </param>
        /// <param name="result">
        /// The result.
        /// </param>
        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            Logging.LogWarning("EvaluateWithOnlyXml not implemented for weak membership rules.");
        }
#endif
    }
}
