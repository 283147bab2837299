/*
 * Assembles an AgentPolicy step by step. Assess rules are read from policy files or XML strings
 * and merged into one list keyed by method signature. Protect rules come from a fixed group of
 * signature sets, chosen partly by the running runtime. Callers chain the Add methods on one
 * builder and then call Build; the order of the loads decides which rules win when overriding.
 * Read errors and XML parse errors surface as PolicyFileException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using DalteNo.Utilities;
using DalteNo;
using DalteNo.Policy.Protect;
using DalteNo.Policy.Protect.Signatures;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using DalteNo.Policy.Dataflow;
using DalteNo.Policy.Rasp.Signatures;
using DalteNo.Logs;

namespace DalteNo.Policy
{
    public class AgentPolicyBuilder
    {
        /// <summary>
        /// Protect rules accumulate across calls, so calling AddProtectRules twice adds every
        /// signature twice.
        /// </summary>
        private readonly List<ProtectRule> _protectRules = new List<ProtectRule>();
        /// <summary>
        /// Not readonly because LoadSigRules may replace it with a filtered list.
        /// </summary>
        private List<Rule> _allRules = new List<Rule>();
        private readonly ILanlaTraRuntime _sensorsRuntime;
        private IFile FileSystem { get; }
        /// <summary>
        /// Holds the lazy iterator from BuildProtectSignatureSets. Each enumeration runs the
        /// runtime checks again and constructs fresh signature set objects.
        /// </summary>
        private readonly IEnumerable<IProtectSignatureSet> _protectSignatureSets;

        /// <summary>
        /// The runtime-specific sets come first when their check passes, and the five common sets
        /// always follow.
        /// </summary>
        private IEnumerable<IProtectSignatureSet> BuildProtectSignatureSets()
        {
            if (RuntimeUtil.IsNetFramework())
            {
                yield return new NetFrameworkRequestBodySignatureSet();
            }

            if (RuntimeUtil.IsNetCore())
            {
                yield return new NetCoreSignatureSet();
            }

            yield return new CmdInjectionSignatureSet();
            yield return new PathTraversalSignatureSet(_sensorsRuntime);
            yield return new SqlInjectionSignatureSet();
            yield return new UntrustedDeserializationSignatureSet();
            yield return new XxeSignatureSet();
        }

        public AgentPolicyBuilder(IFile fileSystem, ILanlaTraRuntime sensorsRuntime)
        {
            _sensorsRuntime = sensorsRuntime;
            _protectSignatureSets = BuildProtectSignatureSets();
            FileSystem = fileSystem;
        }

        /// <summary>
        /// Reads the whole file through the injected file system and strips every line break. It
        /// then hands the single-line text to AddAssessRules_FromXml. Any failure while opening or
        /// reading becomes a PolicyFileException that carries the original exception text.
        /// </summary>
        public AgentPolicyBuilder AddAssessRules_FromFile(string policyFilePath, bool overrideDuplicates)
        {
            string policyFileContents;
            try
            {
                Logging.LogVerbose("Loading policy from: {0}", policyFilePath);
                using (Stream file = FileSystem.OpenRead(policyFilePath))
                {
                    using (StreamReader sr = new StreamReader(file))
                    {
                        policyFileContents = sr.ReadToEnd();
                    }
                }

                Logging.LogVerbose("Finished reading: {0}", policyFilePath);
            }
            catch (Exception e)
            {
                throw new PolicyFileException("Error reading policy file: " + e);
            }

            // remove newlines because .NET CF 3.5 can't handle trailing newlines in xml files for some reason
            policyFileContents = Regex.Replace(policyFileContents, @"\r\n?|\n", "");

            // A file holding only line breaks also counts as empty, because they were removed just
            // above.
            if (string.IsNullOrEmpty(policyFileContents))
            {
                throw new PolicyFileException("Error reading policy file - policy file is empty.");
            }

            return AddAssessRules_FromXml(policyFileContents, overrideDuplicates);
        }

        /// <summary>
        /// Only XmlException is translated into PolicyFileException; other exceptions from parsing
        /// or merging propagate unchanged.
        /// </summary>
        public AgentPolicyBuilder AddAssessRules_FromXml(string policyXml, bool overrideDuplicates)
        {
            try
            {
                var sigPolicy = PolicyParser.CreateSigRulesFromPolicy(policyXml);
                LoadSigRules(sigPolicy, overrideDuplicates);
            }
            catch (XmlException xmle)
            {
                throw new PolicyFileException("Error reading policy XML: " + xmle.Message);
            }

            return this;
        }

        public AgentPolicyBuilder AddProtectRules()
        {
            var protectRulesFromSignatures = _protectSignatureSets.SelectMany(x => x.GetSignatures());
            _protectRules.AddRange(protectRulesFromSignatures);
            return this;
        }

        /// <summary>
        /// Merges parsed rules into _allRules by MethodSignature. A rule with a new signature is
        /// added unless that signature is disabled. A rule whose signature is already present
        /// replaces the existing one only with overrideDuplicates; otherwise it is dropped,
        /// including repeats within the same policy. Without overrideDuplicates, disabled
        /// signatures only block new additions and leave earlier rules in place.
        /// </summary>
        private void LoadSigRules(SigRulesPolicy sigRulesPolicy, bool overrideDuplicates)
        {
            foreach (var rule in sigRulesPolicy.SigRules)
            {
                bool isSigDisabled = sigRulesPolicy.DisabledSigs.Contains(rule.MethodSignature);

                var duplicateRule = _allRules.FindIndex(r => r.MethodSignature == rule.MethodSignature);
                if (duplicateRule < 0 && !isSigDisabled)
                {
                    _allRules.Add(rule);
                }
                else if (overrideDuplicates && duplicateRule >= 0)
                {
                    _allRules[duplicateRule] = rule;
                }
            }

            // Example: a first load adds rules for signatures A and B. A second load with
            // overrideDuplicates that lists A as disabled leaves only B.
            if (overrideDuplicates && sigRulesPolicy.DisabledSigs.Count > 0)
            {
                var newList = new List<Rule>();
                foreach (var sigToDisable in sigRulesPolicy.DisabledSigs)
                {
                    Logging.LogDebug("Rules for method signature: {0} will be disabled", sigToDisable);
                }

                foreach (var rule in _allRules)
                {
                    if (!sigRulesPolicy.DisabledSigs.Contains(rule.MethodSignature))
                    {
                        newList.Add(rule);
                    }
                }

                _allRules = newList;
            }

            // Disabled triggers are matched against a TriggerRule's Name, not its signature, and
            // rules of other types are kept.
            if (overrideDuplicates && sigRulesPolicy.DisabledTriggers.Count > 0)
            {
                foreach (var triggerToDisable in sigRulesPolicy.DisabledTriggers)
                {
                    Logging.LogDebug("Trigger rules for method signature: {0} will be disabled", triggerToDisable);
                }

                _allRules.RemoveAll(r =>
                {
                    var trigger = r as TriggerRule;
                    return trigger != null && sigRulesPolicy.DisabledTriggers.Contains(trigger.Name);
                });
            }
        }

        /// <summary>
        /// The policy receives the builder's current list objects, not copies.
        /// </summary>
        public AgentPolicy Build()
        {
            return new AgentPolicy(_allRules, _protectRules);
        }
    }
}
