/*
 * Collects assess signature rules parsed from policy XML and protect rules gathered from signature
 * sets chosen by the runtime, then hands both lists to an AgentPolicy. AddAssessRulesFromXml can
 * be called repeatedly, and a later rule replaces an earlier one with the same method signature.
 * AddProtectRules enumerates the signature sets and appends every signature they return.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Policy.Protect;
using LanlaTra.Policy.Protect.Signatures;

namespace LanlaTra.Policy
{
    public class AgentPolicyBuilder : IAgentPolicyBuilder
    {
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IEnumerable<IProtectSignatureSet> _protectSignatureSets;

        private readonly List<ProtectRule> _protectRules = new List<ProtectRule>();
        private readonly List<Rule> _allRules = new List<Rule>();
        
        public AgentPolicyBuilder(IRuntimeUtil runtimeUtil)
        {
            _runtimeUtil = runtimeUtil;
            // The iterator does not run here. Each enumeration re-checks the runtime and creates
            // new set objects, so calling AddProtectRules twice adds every signature twice.
            _protectSignatureSets = BuildProtectSignatureSets();
        }

        private IEnumerable<IProtectSignatureSet> BuildProtectSignatureSets()
        {
            // At most one runtime-specific set is yielded, with .NET Framework checked before .NET
            // Core; the five shared sets that follow are yielded in every case.
            if (_runtimeUtil.NetFramework)
            {
                yield return new NetFrameworkRequestBodySignatureSet();
            }
            else if (_runtimeUtil.NetCore)
            {
                yield return new NetCoreSignatureSet();
            }
            yield return new CmdInjectionSignatureSet();
            yield return new PathTraversalSignatureSet(_runtimeUtil);
            yield return new SqlInjectionSignatureSet();
            yield return new UntrustedDeserializationSignatureSet();
            yield return new XxeSignatureSet();
        }

        public AgentPolicyBuilder AddAssessRulesFromXml(string policyXml)
        {
            try
            {
                SigRulesPolicy sigRulesPolicy = PolicyParser.CreateSigRulesFromPolicy(policyXml);
                LoadSigRules(sigRulesPolicy);
            }
            catch (XmlException e)
            {
                // Only XmlException is converted, and only its message is kept; the original
                // exception is not attached as an inner exception.
                throw new PolicyFileException("Error reading policy XML: " + e.Message);
            }

            return this;
        }

        public AgentPolicyBuilder AddProtectRules()
        {
            var protectRules = _protectSignatureSets.SelectMany(x => x.GetSignatures());
            _protectRules.AddRange(protectRules);
            return this;
        }

        private void LoadSigRules(SigRulesPolicy sigRulesPolicy)
        {
            foreach (Rule rule in sigRulesPolicy.SigRules)
            {
                // if there is already a rule with this signature, replace it
                int existingIndex = _allRules.FindIndex(r => r.MethodSignature == rule.MethodSignature);
                // Matching uses exact MethodSignature equality over all rules so far, including
                // ones added earlier in this loop, so the last duplicate wins. Example: loading A
                // and then B with the same signature leaves only B, at A's original index.
                if (existingIndex < 0)
                {
                    _allRules.Add(rule);
                }
                else
                {
                    Logging.GlobalLogger.Debug($"Replacing existing rule with signature:{rule.MethodSignature}. Existing rule type:{_allRules[existingIndex].ActionCategory}. New rule type:{rule.ActionCategory}");
                    _allRules[existingIndex] = rule;
                }
            }
        }

        public AgentPolicy Build()
        {
            // The builder's own lists are passed by reference, so later Add calls on this builder
            // change the built policy; AgentPolicy.Copy gives independent lists.
            return new AgentPolicy(_allRules, _protectRules);
        }
    }
}
