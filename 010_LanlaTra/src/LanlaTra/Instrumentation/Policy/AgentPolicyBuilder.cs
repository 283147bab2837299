/*
 * Collects assess rules parsed from policy XML and protect signatures from the signature sets that
 * fit the current runtime, then passes both lists to a new AgentPolicy in Build. Assess rules are
 * keyed by method signature, so a later rule with the same signature replaces the earlier one in
 * place. The signature sets come from a deferred iterator, so the runtime flags are read, and the
 * set objects created, only when AddProtectRules enumerates them. Callers chain the Add methods in
 * any order and finish with Build.
 */
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Instrumentation.Policy.Protect;
using LanlaTra.Instrumentation.Policy.Protect.Signatures;

namespace LanlaTra.Instrumentation.Policy
{
    public class AgentPolicyBuilder : IAgentPolicyBuilder
    {
        private readonly DalteNo.Utilities.IRuntimeUtil _runtimeUtil;
        private static readonly NLog.ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger("AgentPolicyBuilder");
        private readonly List<ProtectRule> _protectRules = new List<ProtectRule>();
        private readonly List<Rule> _allRules = new List<Rule>();

        private readonly IEnumerable<IProtectSignatureSet> _protectSignatureSets;

        public AgentPolicyBuilder(DalteNo.Utilities.IRuntimeUtil runtimeUtil)
        {
            _runtimeUtil = runtimeUtil;
            // The method is an iterator, so nothing in its body runs here; each enumeration of the
            // stored sequence runs it again and creates new set instances.
            _protectSignatureSets = BuildProtectSignatureSets();
        }

        /// <summary>
        /// Construct signature sets used in the protect policy.
        /// </summary>
        private IEnumerable<IProtectSignatureSet> BuildProtectSignatureSets()
        {
            // The two runtime checks are independent: each true flag adds its own set, and the six
            // common sets follow either way. On .NET Core alone this yields seven sets.
            if (_runtimeUtil.NetFramework)
                yield return new NetFrameworkRequestBodySignatureSet();

            if (_runtimeUtil.NetCore)
                yield return new NetCoreSignatureSet();

            yield return new CmdInjectionSignatureSet();
            yield return new PathTraversalSignatureSet(_runtimeUtil);
            yield return new SqlInjectionSignatureSet();
            yield return new UntrustedDeserializationSignatureSet();
            yield return new XxeSignatureSet();
            yield return new UnsafeFileUploadSignatureSet();
        }

        /// <summary>
        /// Loads rules from a policy string.
        /// Only loads Assess rules, Discovery and Monitor action rules are ignored.
        /// </summary>
        /// <param name="policyXml"> policy xml string </param>
        /// <returns> self </returns>
        /// <exception cref="PolicyFileException"> when the policy xml is not well formed </exception>
        public AgentPolicyBuilder AddAssessRulesFromXml(string policyXml)
        {
            try
            {
                // Only XmlException is wrapped into PolicyFileException, keeping its message; any
                // other exception from parsing or loading propagates unchanged.
                var sigRulesPolicy = PolicyParser.CreateSigRulesFromPolicy(policyXml);
                LoadSigRules(sigRulesPolicy);
            }
            catch (System.Xml.XmlException xmlException)
            {
                throw new PolicyFileException("Error reading policy XML: " + xmlException.Message);
            }

            return this;
        }

        public AgentPolicyBuilder AddProtectRules()
        {
            // The signatures of every set are flattened into one list, and nothing checks for
            // duplicates, so each call appends the full set of signatures again.
            _protectRules.AddRange(_protectSignatureSets.SelectMany(x => x.GetSignatures()));
            return this;
        }

        private void LoadSigRules(SigRulesPolicy sigRulesPolicy)
        {
            foreach (var rule in sigRulesPolicy.SigRules)
            {
                // Rules are matched by equal MethodSignature, and the match replaces the old rule
                // at its old position. For existing [A, B] and a new A2 with A's signature, the
                // list becomes [A2, B]. A repeated signature within one policy follows the same
                // path, so the last one wins.
                var oldIndex = _allRules.FindIndex(r => r.MethodSignature == rule.MethodSignature);
                if (oldIndex >= 0)
                {
                    Logger.Debug("Replacing existing rule with signature:" + rule.MethodSignature +
                        ". Existing rule type:" + _allRules[oldIndex].ActionCategory +
                        ". New rule type:" + rule.ActionCategory);

                    _allRules[oldIndex] = rule;
                    continue;
                }
                else
                {
                    _allRules.Add(rule);
                }
            }
        }

        public AgentPolicy Build()
        {
            // The builder's own rule lists are handed over, and Build can be called more than
            // once.
            return new AgentPolicy(_allRules, _protectRules);
        }
    }
}
