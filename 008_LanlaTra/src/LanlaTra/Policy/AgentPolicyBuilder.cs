/*
 * Gathers assess rules parsed from policy XML and protect rules taken from runtime-dependent
 * signature sets, then wraps both lists in an AgentPolicy. The add methods append to lists the
 * builder owns and return the builder so calls can chain. Build hands those same list objects to
 * the policy rather than copies, so anything added to the builder afterwards also shows up in a
 * policy it already built.
 */
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using DalteNo.Utilities;
using LanlaTra.Policy.Protect;
using LanlaTra.Policy.Protect.Signatures;
using NLog;

namespace LanlaTra.Policy
{
	public class AgentPolicyBuilder : IAgentPolicyBuilder
	{
		private readonly IRuntimeUtil _runtimeUtil;
		private readonly IEnumerable<IProtectSignatureSet> _protectSignatureSets;
		private readonly List<ProtectRule> _protectRules = new List<ProtectRule>();
		private readonly List<Rule> _allRules = new List<Rule>();
		private static readonly ILogger Logger = NLogManager.CreateLogger("AgentPolicyBuilder");

		public AgentPolicyBuilder(IRuntimeUtil runtimeUtil)
		{
			_runtimeUtil = runtimeUtil;
			_protectSignatureSets = BuildProtectSignatureSets();
		}

		/// <summary>
		/// This is a lazy iterator, so each enumeration, and thus each AddProtectRules call,
		/// creates fresh signature set objects. If both runtime flags are true, both
		/// runtime-specific sets are yielded, ahead of the five common ones.
		/// </summary>
		private IEnumerable<IProtectSignatureSet> BuildProtectSignatureSets()
		{
			if (_runtimeUtil.NetFramework)
			{
				yield return new NetFrameworkRequestBodySignatureSet();
			}

			if (_runtimeUtil.NetCore)
			{
				yield return new NetCoreSignatureSet();
			}

			yield return new CmdInjectionSignatureSet();
			yield return new PathTraversalSignatureSet(_runtimeUtil);
			yield return new SqlInjectionSignatureSet();
			yield return new UntrustedDeserializationSignatureSet();
			yield return new XxeSignatureSet();
		}

		/// <summary>
		/// Add rules from policy XML.
		/// </summary>
		/// <param name="policyXml">Xml Document with the rules.</param>
		/// <exception cref="PolicyFileException">Thrown when there is a problem with the policy xml.</exception>
		public AgentPolicyBuilder AddAssessRulesFromXml(string policyXml)
		{
			// Only XmlException is wrapped, and only its message is kept, not the inner exception;
			// any other parser failure propagates unchanged.
			try
			{
				var sigRulesPolicy = PolicyParser.CreateSigRulesFromPolicy(policyXml);
				LoadSigRules(sigRulesPolicy);
			}
			catch (System.Xml.XmlException e)
			{
				throw new PolicyFileException("Error reading policy XML: " + e.Message);
			}

			return this;
		}

		/// <summary>
		/// Add protect rules from all protect signature sets.
		/// </summary>
		public AgentPolicyBuilder AddProtectRules()
		{
			// Appends without checking for duplicates, so calling this twice lists every signature
			// twice.
			_protectRules.AddRange(_protectSignatureSets.SelectMany(x => x.GetSignatures()));

			return this;
		}

		private void LoadSigRules(SigRulesPolicy sigRulesPolicy)
		{
			foreach (var rule in sigRulesPolicy.SigRules)
			{
				// Rules are keyed by MethodSignature, and the last one loaded wins in the earlier
				// rule's position: if XML A defines method M as category X and a later XML B
				// defines M as Y, one entry for M remains, with category Y, at A's index.
				var index = _allRules.FindIndex(r => r.MethodSignature == rule.MethodSignature);
				if (index < 0)
				{
					_allRules.Add(rule);
				}
				else
				{
					Logger.Debug(
						"Replacing existing rule with signature:" + rule.MethodSignature +
						". Existing rule type:" + _allRules[index].ActionCategory + ". New rule type:" + rule.ActionCategory
					);
					_allRules[index] = rule;
				}
			}
		}

		/// <summary>
		/// Returns a new <see cref="AgentPolicy" />
		/// </summary>
		public AgentPolicy Build()
		{
			return new AgentPolicy(_allRules, _protectRules);
		}
	}
}
