/*
 * Flags web.config authorization sections, whole-file or location-level, that either have no deny
 * rule of their own or place a deny after a rule that allows "*". Evaluate acts only when the
 * section has raw XML at this level. verifyLastFirst runs first, and when it adds
 * "authorization-missing-deny", verifyAnon is skipped. Both checks ask isInheriting about the
 * parent wrapper. The parent counts only when its own authorization section has raw XML and its
 * full rule set, inherited rules included, holds a deny. hasDeny counts a deny when it names any
 * role or lists "*" or "?" among its users.
 */
using System;
using System.Collections.Generic;
using System.Web.Configuration;

namespace GalveLor.WebConfig.Rules
{
    using DalteNo.TeamServerMessages.Finding;

    public class AuthorizationCheckRule : BaseWebConfigRule
    {
        /// <summary>
        /// In ASP.NET authorization rules "*" matches all users and "?" matches anonymous users;
        /// both are compared here as exact strings.
        /// </summary>
        private const string wildcard = "*";
        private const string wildcardQuestionMark = "?";

        public AuthorizationCheckRule() : base("AuthorizationCheckRule") { }

        public override bool AppliesToLocations()
        {
            return true;
        }

        public override void Evaluate(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            var authorization = webConfigWrapper.GetAuthorizationSection();
            // VerifyHasNode only tests that the raw XML is non-empty, so a section with nothing
            // written at this level is skipped entirely.
            if (webConfigWrapper.VerifyHasNode(authorization.SectionInformation.GetRawXml()))
            {
                // verifyLastFirst returns true only after it has added a missing-deny finding, so
                // a section gets at most one of the two findings.
                if (!verifyLastFirst(webConfigWrapper, result, authorization))
                {
                    verifyAnon(webConfigWrapper, result, authorization);
                }
            }
        }

        /// <summary>
        /// Works only on rules declared in the same source as the section, so inherited rules never
        /// trigger the ordering finding.
        /// </summary>
        private static void verifyAnon(
            WebConfigWrapper webConfigWrapper,
            List<FindingDTM> result,
            AuthorizationSection authorization)
        {
            var rules = authorizationRulesByDefiningSection(authorization);

            if (rules.Count > 0)
            {
                AuthorizationRule first = rules[0];

                // A lone first rule allowing "*" or "?" is accepted with no further checks when
                // the parent already holds a deny, e.g. allow users="?" under a parent that denies
                // "?".
                if (first.Action == AuthorizationRuleAction.Allow)
                {
                    if (first.Users.Count == 1)
                    {
                        if (first.Users[0] == wildcard || first.Users[0] == wildcardQuestionMark)
                        {
                            if (isInheriting(webConfigWrapper.ParentConfig))
                            {
                                return;
                            }
                        }
                    }
                }

                // denyWildcard holds the index of the latest allow rule listing "*", and any deny
                // after such a rule sets anonDenied; a deny before it is ignored. For rules allow
                // "*", deny "?", denyWildcard becomes 0 and the deny at index 1 sets anonDenied.
                int pos = 0;
                int denyWildcard = -1;
                bool anonDenied = false;

                foreach (var rule in rules)
                {
                    if (rule.Action == AuthorizationRuleAction.Allow)
                    {
                        foreach (var user in rule.Users)
                        {
                            if (user == wildcard)
                            {
                                denyWildcard = pos;
                            }
                        }
                    }
                    else if (denyWildcard >= 0)
                    {
                        if (rule.Action == AuthorizationRuleAction.Deny)
                        {
                            anonDenied = true;
                        }
                    }
                    pos++;
                }

                if (anonDenied)
                {
                    var snippet = webConfigWrapper.CreateSnippet(authorization.SectionInformation.GetRawXml());
                    var finding = CreateFinding("authorization-rules-misordered", webConfigWrapper, snippet);

                    result.Add(finding);
                }
            }
        }

        /// <summary>
        /// Looks only at rules defined at this level (hasDeny with lastOnly true). If none of them
        /// deny, a parent with a deny excuses the gap and false is returned; otherwise a
        /// missing-deny finding is added and true is returned.
        /// </summary>
        private static bool verifyLastFirst(
            WebConfigWrapper webConfigWrapper,
            List<FindingDTM> result,
            AuthorizationSection authorization)
        {
            bool retVal = false;

            if (!hasDeny(authorization, true))
            {
                bool inheriting = isInheriting(webConfigWrapper.ParentConfig);

                if (inheriting)
                {
                    //inheriting authozation, and not modified at location.  this is fine!
                    return false;
                }
                else
                {
                    retVal = true;
                    var snippet = webConfigWrapper.CreateSnippet(authorization.SectionInformation.GetRawXml());
                    var finding = CreateFinding("authorization-missing-deny", webConfigWrapper, snippet);
                    result.Add(finding);
                }
            }

            return retVal;
        }

        /// <summary>
        /// The for statement runs its body at most once and skips it when authorization is null.
        /// With lastOnly true only rules from the section's own source are scanned; with false the
        /// merged list, inherited rules included, is used. Once retVal is true it stays true,
        /// because the inner break only leaves the user loop.
        /// </summary>
        private static bool hasDeny(AuthorizationSection authorization, bool lastOnly)
        {
            var retVal = false;

            for (var auth = authorization; auth != null; auth = null)
            {
                if (!lastOnly)
                {
                    var allRules = authorizationRules(authorization);

                    foreach (var rule in allRules)
                    {
                        if (rule.Action == AuthorizationRuleAction.Deny)
                        {
                            if (rule.Roles.Count > 0)
                            {
                                retVal = true;
                                break;
                            }
                            else
                            {
                                foreach (var user in rule.Users)
                                {
                                    if (user == wildcard || user == wildcardQuestionMark)
                                    {
                                        retVal = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    var definedRules = authorizationRulesByDefiningSection(authorization);

                    foreach (var rule in definedRules)
                    {
                        if (rule.Action == AuthorizationRuleAction.Deny)
                        {
                            if (rule.Roles.Count > 0)
                            {
                                retVal = true;
                                break;
                            }
                            else
                            {
                                foreach (var user in rule.Users)
                                {
                                    if (user == wildcard || user == wildcardQuestionMark)
                                    {
                                        retVal = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Keeps, in their original order, the rules whose ElementInformation.Source equals the
        /// section's own source.
        /// </summary>
        private static List<AuthorizationRule> authorizationRulesByDefiningSection(AuthorizationSection authorization)
        {
            var retVal = new List<AuthorizationRule>();
            var source = authorization.ElementInformation.Source;

            foreach (AuthorizationRule rule in authorization.Rules)
            {
                if (rule.ElementInformation.Source == source)
                {
                    retVal.Add(rule);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Copies the merged rule collection, inherited rules included, into a list.
        /// </summary>
        private static List<AuthorizationRule> authorizationRules(AuthorizationSection authorization)
        {
            var retVal = new List<AuthorizationRule>();

            foreach (AuthorizationRule rule in authorization.Rules)
            {
                retVal.Add(rule);
            }

            return retVal;
        }

        /// <summary>
        /// The loop body runs at most once. A null parent, or a parent whose authorization section
        /// has no raw XML of its own, gives false; otherwise hasDeny over the parent's full rule
        /// list decides.
        /// </summary>
        private static bool isInheriting(WebConfigWrapper parent)
        {
            bool isInheriting = false;
            for (
                var wrapper = parent;
                wrapper != null;
                wrapper = null)
            {
                var parentAuthorization = wrapper.GetAuthorizationSection();

                if (wrapper.VerifyHasNode(parentAuthorization.SectionInformation.GetRawXml()))
                {
                    isInheriting = hasDeny(parentAuthorization, false);
                    break;
                }
            }
            return isInheriting;
        }

        public override void EvaluateWithOnlyXml(WebConfigWrapper webConfigWrapper, List<FindingDTM> result)
        {
            DalteNo.Logs.Logging.LogWarning("EvaluteWithOnlyXml not implemented for authz rules.");
        }
    }
}
