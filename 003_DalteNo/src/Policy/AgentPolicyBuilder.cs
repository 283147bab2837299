using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using DalteNo.Policy.Protect;
using DalteNo.Policy.Protect.Signatures;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using NLog;

namespace DalteNo.Policy {
	/// <summary>
	/// Collects assessment rules from one or more policies and protect signatures, then produces
	/// one AgentPolicy; not synchronized for concurrent use.
	/// </summary>
	public class AgentPolicyBuilder {
		private readonly ILanlaTraRuntime _sensorsRuntime;
		private readonly IRuntimeUtil _runtimeUtil;
		private readonly List<ProtectRule> _protectRules = new List<ProtectRule>();
		private readonly IEnumerable<IProtectSignatureSet> _protectSignatureSets;

		private List<Rule> _allRules = new List<Rule>();
		private IFile FileSystem { get; }

		public AgentPolicyBuilder(IFile fileSystem, ILanlaTraRuntime sensorsRuntime, IRuntimeUtil runtimeUtil) {
			_sensorsRuntime = sensorsRuntime;
			_runtimeUtil = runtimeUtil;
			// The iterator is lazy, so the sets are created only when AddProtectRules enumerates
			// them, and anew on each call.
			_protectSignatureSets = BuildProtectSignatureSets();
			FileSystem = fileSystem;
		}

		private IEnumerable<IProtectSignatureSet> BuildProtectSignatureSets() {

			// At most one flavour-specific set is added; if neither flag is set only the common
			// sets follow.
			if (_runtimeUtil.NetFramework) {
				yield return new NetFrameworkRequestBodySignatureSet();
			} else if (_runtimeUtil.NetCore) {
				yield return new NetCoreSignatureSet();
			}

			yield return new CmdInjectionSignatureSet();
			yield return new PathTraversalSignatureSet(_sensorsRuntime);
			yield return new SqlInjectionSignatureSet();
			yield return new UntrustedDeserializationSignatureSet();
			yield return new XxeSignatureSet();
		}

		/// <summary>
		/// Adds the specified policy file's assessment rules to its internal rules state and returns itself allowing this method
		/// to be chained using a fluent syntax.
		/// </summary>
		/// <param name="policyFilePath">file path to the policy file being loaded</param>
		/// <param name="overrideDuplicates">set this to true if rules from this policy file will have priority if the same rule exists in this builder</param>
		/// <exception cref="PolicyFileException">thrown when there is a problem reading or parsing the policy file's contents</exception>
		/// <returns>itself allowing this method to be called using a fluent syntax</returns>
		public AgentPolicyBuilder AddAssessRules_FromFile(string policyFilePath, bool overrideDuplicates) {
			string policyXml;

			try {
				Logging.LogVerbose(() => "Loading policy from: " + policyFilePath);
				using (Stream s = FileSystem.OpenRead(policyFilePath))
				using (StreamReader reader = new StreamReader(s)) {
					policyXml = reader.ReadToEnd();
				}

				Logging.LogVerbose(() => "Finished reading: " + policyFilePath);
			} catch (Exception e) {
				// Any read failure, including a missing file, surfaces as PolicyFileException with
				// the inner exception text.
				throw new PolicyFileException("Error reading policy file: " + e);
			}

			//regex for replacing new line characters with blank
			policyXml = Regex.Replace(policyXml, @"\r\n?|\n", "");

			// Checked after newline removal, so a file of only line breaks also counts as empty.
			if (string.IsNullOrEmpty(policyXml)) {
				throw new PolicyFileException("Error reading policy file - policy file is empty.");
			}

			return AddAssessRules_FromXml(policyXml, overrideDuplicates);
		}

		/// <summary>
		/// Processes an XML policy and adds the sigRules contained in it to the internal state of this builder.
		/// </summary>
		/// <param name="policyXml">policy xml expected to already be verified against the Telrario.xsd</param>
		/// <param name="overrideDuplicates">set this to true if rules from this policy xml will have priority if the same rule exists in this loader</param>
		/// <exception cref="PolicyFileException">thrown if the policy file's xml cannot be parsed</exception>
		/// <returns>itself allowing this method to be called using a fluent syntax</returns>
		public AgentPolicyBuilder AddAssessRules_FromXml(string policyXml, bool overrideDuplicates) {
			try {
				var policyData = PolicyParser.CreateSigRulesFromPolicy(policyXml);
				LoadSigRules(policyData, overrideDuplicates);
			} catch (XmlException e) {
				// Only XmlException is wrapped; other parser errors pass through unchanged.
				throw new PolicyFileException("Error reading policy XML: " + e.Message);
			}

			return this;
		}

		/// <summary>
		/// Adds the protect security sets
		/// </summary>
		/// <returns>itself allowing this method to be called using a fluent syntax</returns>
		public AgentPolicyBuilder AddProtectRules() {
			// Each call appends again, so calling it twice duplicates every protect rule.
			var protectSignatures = _protectSignatureSets
				.SelectMany(x => x.GetSignatures());
			_protectRules.AddRange(protectSignatures);
			return this;
		}

		private void LoadSigRules(SigRulesPolicy sigRulesPolicy, bool overrideDuplicates) {
			foreach (Rule rule in sigRulesPolicy.SigRules) {
				bool isDisabled = sigRulesPolicy.DisabledSigs.Contains(rule.MethodSignature);
				// Duplicates are matched by exact method signature string, ordinal comparison.
				int index = _allRules.FindIndex(r => r.MethodSignature == rule.MethodSignature);

				// A new signature listed as disabled is never added; without overriding, an
				// existing one is kept as is.
				if (index < 0 && !isDisabled) {
					_allRules.Add(rule);
				} else if (overrideDuplicates && index >= 0) {
					// Override replaces in place, keeping the earlier rule's position.
					_allRules[index] = rule;
				}
			}

			// if overriding - ignore rules that match a disabled signature in this updated sig rules policy, if any
			if (overrideDuplicates && sigRulesPolicy.DisabledSigs.Count > 0) {
				List<Rule> filteredList = new List<Rule>();

				foreach (var disabledSig in sigRulesPolicy.DisabledSigs) {
					Logging.LogDebug(() => $"Rules for method signature:'{disabledSig}' will be disabled");
				}

				foreach (Rule rule in _allRules) {
					if (!sigRulesPolicy.DisabledSigs.Contains(rule.MethodSignature)) {
						filteredList.Add(rule);
					}
				}

				_allRules = filteredList;
			}

			// if overriding - ignore rules that match a disabled trigger signature in this updated sig rules policy, if any
			if (overrideDuplicates && sigRulesPolicy.DisabledTriggers.Count > 0) {
				foreach (var disabledTrigger in sigRulesPolicy.DisabledTriggers) {
					Logging.LogDebug(() => $"Trigger rules for method signature:'{disabledTrigger}' will be disabled");
				}

				// Disabled triggers match on rule Name, not on method signature.
				_allRules.RemoveAll(r => r is TriggerRule && sigRulesPolicy.DisabledTriggers.Contains(((TriggerRule)r).Name));
			}
		}

		public AgentPolicy Build() {
			// Hands over the live lists, so later Add calls on this builder change the built
			// policy.
			return new AgentPolicy(_allRules, _protectRules);
		}
	}
}
