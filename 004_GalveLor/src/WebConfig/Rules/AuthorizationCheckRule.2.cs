/*
 * Checks a web.config authorization section for two problems and adds at most one finding to the
 * caller's list. Evaluate first looks for a qualifying deny rule among this file's own rules, and
 * among all of the parent config's rules. If neither has one, it reports a missing deny and stops.
 * Otherwise it checks this file's rules for a deny placed after an allow-all rule. The helpers
 * filter the section's merged rule collection by source file and scan it for deny rules.
 */
using DalteNo.TeamServerMessages.Finding;
using System;
using System.Collections.Generic;
using System.Web.Configuration;

namespace GalveLor.WebConfig.Rules
{
    public class AuthorizationCheckRule : BaseWebConfigRule
    {
        /// <summary>
        /// In authorization rules "*" means every user and "?" means anonymous users; both are
        /// compared as exact strings with entries in a rule's Users list.
        /// </summary>
        private const string ALL_USER_STRING = "*";
        private const string ANON_USER_STRING = "?";

        public AuthorizationCheckRule() : base("AuthorizationCheckRule")
        {
        }

        public override bool AppliesToLocations()
        {
            return true;
        }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            //check for an missing deny rule that should restrict anonymous users
            AuthorizationSection authorizationSection = webConfigWrapper.GetAuthorizationSection();
            // A section with no node, according to the wrapper's check of its raw XML, produces no
            // findings.
            if (webConfigWrapper.VerifyHasNode(authorizationSection.SectionInformation.GetRawXml()))
            {
                // The ordering check runs only when no missing-deny finding was added, so one
                // section never gets both findings.
                if (!CheckForMissingDenyRule(webConfigWrapper, result, authorizationSection))
                {
                    //check for misordered authorization rules after checking there is a valid deny rule as they are correlated
                    CheckForMisorderedRules(webConfigWrapper, result, authorizationSection);
                }
            }
        }

        /// <summary>
        /// Reports a deny rule that comes anywhere after an allow rule listing "*". For example,
        /// allow users="*" followed by deny users="?" marks the allow-all at the first rule and
        /// sets denyFound at the second, which gives one finding unless the early exit below
        /// returns first.
        /// </summary>
        private static void CheckForMisorderedRules(WebConfigWrapper webConfigWrapper, List<FindingDTM> result, AuthorizationSection authorizationSection)
        {
            int allowIndex = 0;
            int firstAllowAll = -1;
            bool denyFound = false;

            List<AuthorizationRule> rulesInSection = GetAuthorizationRulesForThisConfigFileOnly(authorizationSection);
            if (rulesInSection.Count > 0)
            {
                AuthorizationRule firstAllowRule = rulesInSection[0];
                // Early exit: if the first rule allows exactly one user entry, "*" or "?", and the
                // parent config already has a qualifying deny, no ordering finding is raised.
                if (firstAllowRule.Action == AuthorizationRuleAction.Allow && firstAllowRule.Users.Count == 1)
                {
                    if (firstAllowRule.Users[0] == ALL_USER_STRING || firstAllowRule.Users[0] == ANON_USER_STRING)
                    {
                        if (DoesParentConfigHaveDenyAllOrDenyAnonRule(webConfigWrapper.ParentConfig))
                        {
                            return;
                        }
                    }
                }

                // Each later allow-all overwrites firstAllowAll, but the value is only read as a
                // flag (>= 0) meaning an allow-all has been seen. allowIndex advances for every
                // rule.
                foreach (AuthorizationRule rule in rulesInSection)
                {
                    if (rule.Action == AuthorizationRuleAction.Allow)
                    {
                        foreach (string user in rule.Users)
                        {
                            if (user == ALL_USER_STRING)
                            {
                                firstAllowAll = allowIndex;
                            }
                        }
                    }
                    else if (firstAllowAll >= 0 && rule.Action == AuthorizationRuleAction.Deny)
                    {
                        denyFound = true;
                    }

                    allowIndex++;
                }

                if (denyFound)
                {
                    string snippet = webConfigWrapper.CreateSnippet(authorizationSection.SectionInformation.GetRawXml());
                    FindingDTM finding = BaseWebConfigRule.CreateFinding("authorization-rules-misordered", webConfigWrapper, snippet);
                    result.Add(finding);
                    return;
                }
            }
        }

        /// <summary>
        /// Returns true exactly when it added the missing-deny finding, which tells Evaluate to
        /// skip the ordering check.
        /// </summary>
        private static bool CheckForMissingDenyRule(WebConfigWrapper webConfigWrapper, List<FindingDTM> result, AuthorizationSection authorizationSection)
        {
            bool foundAuthZRuleProblem = false;
            // This file is judged on its own rules only. The parent is judged on its full merged
            // collection, so a deny inherited by the parent also satisfies the rule.
            if (!HasDenyAllOrDenyAnonRule(authorizationSection, true) && !DoesParentConfigHaveDenyAllOrDenyAnonRule(webConfigWrapper.ParentConfig))
            {
                foundAuthZRuleProblem = true;
                string snippet = webConfigWrapper.CreateSnippet(authorizationSection.SectionInformation.GetRawXml());
                FindingDTM finding = BaseWebConfigRule.CreateFinding("authorization-missing-deny", webConfigWrapper, snippet);
                result.Add(finding);
            }

            return foundAuthZRuleProblem;
        }

        /// <summary>
        /// A deny rule qualifies if it names any role, whatever its users, or if it lists "*" or
        /// "?" as a user. A section with no rules returns false.
        /// </summary>
        private static bool HasDenyAllOrDenyAnonRule(AuthorizationSection authorizationSection, bool thisFileOnly)
        {
            bool hasDeny = false;
            
            List<AuthorizationRule> rulesInSection = thisFileOnly ? GetAuthorizationRulesForThisConfigFileOnly(authorizationSection) : GetAuthorizationRules(authorizationSection);
            foreach (AuthorizationRule rule in rulesInSection)
            {
                if (rule.Action == AuthorizationRuleAction.Deny)
                {
                    if (rule.Roles.Count > 0)
                    {
                        hasDeny = true;
                        break;
                    }
                    else
                    {
                        foreach (string user in rule.Users)
                        {
                            if (user == ALL_USER_STRING || user == ANON_USER_STRING)
                            {
                                hasDeny = true;
                                // This break exits only the users loop; the outer loop keeps
                                // running, but hasDeny stays true.
                                break;
                            }
                        }
                    }
                }
            }

            return hasDeny;
        }

        private static List<AuthorizationRule> GetAuthorizationRulesForThisConfigFileOnly(AuthorizationSection authzSection)
        {
            List<AuthorizationRule> newList = new List<AuthorizationRule>();
            // ElementInformation.Source is the file that declared an element, so rules merged in
            // from parent files have a different source and are dropped.
            string thisSource = authzSection.ElementInformation.Source;
            foreach (AuthorizationRule rule in authzSection.Rules)
            {
                if (rule.ElementInformation.Source == thisSource)
                {
                    newList.Add(rule);
                }
            }

            return newList;
        }

        private static List<AuthorizationRule> GetAuthorizationRules(AuthorizationSection authzSection)
        {
            List<AuthorizationRule> newList = new List<AuthorizationRule>();
            foreach (AuthorizationRule rule in authzSection.Rules)
            {
                newList.Add(rule);
            }

            return newList;
        }

        private static bool DoesParentConfigHaveDenyAllOrDenyAnonRule(WebConfigWrapper parentConfig)
        {
            bool hasDenyRule = false;
            // With no parent config the answer is false.
            if (parentConfig != null)
            {
                AuthorizationSection authorizationSection = parentConfig.GetAuthorizationSection();
                // The parent's rules are scanned without source filtering, and only when its
                // section has a node.
                if (parentConfig.VerifyHasNode(authorizationSection.SectionInformation.GetRawXml()))
                {
                    hasDenyRule = HasDenyAllOrDenyAnonRule(authorizationSection, false);
                }
            }

            return hasDenyRule;
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            // This path is not supported for authorization; it logs a warning and adds no
            // findings.
            DalteNo.Logs.Logging.LogWarning("EvaluteWithOnlyXml not implemented for authz rules.");
        }
    }
}
