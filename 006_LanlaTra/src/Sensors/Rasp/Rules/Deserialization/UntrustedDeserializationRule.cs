/*
 * This rule is not driven by scanning request inputs: AppliesToInputType is false and
 * EvaluateInput returns null. Detection happens in OnDeserializing, which receives the name of a
 * type about to be deserialized and the deserializer's name. If the name contains any listed type
 * name, a sample is recorded as BLOCKED or PROBED according to whether the rule is in blocking
 * mode. In blocking mode an AttackBlockedException is then thrown into the deserializing call.
 * Nothing happens when RaspManager.Instance is null or sinks are disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DalteNo.Utilities;
using DalteNo.TeamServerMessages;
using LanlaTra.Plugins.Rasp;
using LanlaTra.Plugins.Rasp.Rules;
using LanlaTra.Sensors.Rasp.MethodEventHandlers;
using Newtonsoft.Json.Linq;
using DalteNo.TeamServerMessages.Details;

namespace LanlaTra.Sensors.Rasp.Rules.Deserialization
{
    /// <summary>
    /// Represents an untrusted deserialization rule.
    /// </summary>
    /// <seealso cref="LanlaTra.Plugins.Rasp.Rules.RaspRule" />
    public class UntrustedDeserializationRule : RaspRule
    {
        public override string Id => "untrusted-deserialization";

        /// <summary>
        /// Entries are matched as substrings, so a name that only contains an entry also matches.
        /// Example: "System.Xml.XmlDocumentFragment" contains "System.Xml.XmlDocument" and matches,
        /// and so does an assembly-qualified name that starts with a listed entry.
        /// </summary>
        private static HashSet<string> _gadgetTypes = new HashSet<string>() {
            "System.Windows.Data.ObjectDataProvider",
            "System.Security.Principal.WindowsIdentity",
            "System.Workflow.ComponentModel.Serialization.ActivitySurrogateSelector",
            "System.Management.Automation.PSObject",
            "System.DelegateSerializationHolder",
            "System.Configuration.Install.AssemblyInstaller",
            "System.Activities.Presentation.WorkflowDesigner",
            "System.Windows.ResourceDictionary",
            "System.Windows.Forms.BindingSource",
            "Microsoft.Exchange.Management.SystemManager.WinForms.ExchangeSettingsProvider",
            "System.Data.DataViewManager",
            "System.Xml.XmlDocument",
            "System.Xml.XmlDataDocument",

        };

        public override bool AppliesToInputType(UserInputType inputType)
        {
            // Returning false keeps request-input scanning from ever using this rule.
            return false;
        }

        public override InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            return null;
        }

        public void OnDeserializing(string typeName, string deserializerName)
        {
            if (RaspManager.Instance == null)
            {
                return;
            }

            if (RaspManager.Instance.SinksDisabled)
            {
                return;
            }
            if (IsGadgetType(typeName))
            {
                // The sample is recorded before any throw, so a blocked deserialization is still
                // reported.
                var blockingMode = RaspManager.Instance.IsRuleBlocking(this);
                ReportAttack(typeName, blockingMode, deserializerName);
                if (blockingMode)
                {
                    throw new AttackBlockedException("Untrusted deserialization detected");
                }
            }
        }

        private void ReportAttack(string typeName, bool shouldBlock, string deserializerName)
        {
            RuleAttackResult result = shouldBlock ? RuleAttackResult.BLOCKED : RuleAttackResult.PROBED; 

            // The type name stands in as the input value, with UNKNOWN input type, and is marked
            // as a confirmed attack.
            var userInput = new UserInputDTM()
            {
                Value = typeName,
                Type = UserInputType.UNKNOWN,
                ConfirmedAttack = true
            };

            UntrustedDeserializationDetailsDTM details = new UntrustedDeserializationDetailsDTM()
            {
                Input = userInput,
                Deserializer = deserializerName,
                IsCommand = false
            };

            // The details are serialized to a JSON string and wrapped in JRaw, so they are
            // embedded as raw JSON instead of being serialized again. The timestamp comes from the
            // input's Time.
            var sample = new RaspRuleSampleDTM()
            {
                Details = new JRaw(JsonUtil.SerializeObject(details)),
                Blocked = (result == RuleAttackResult.BLOCKED),
                Stack = LanlaTra.Sensors.StackTraceHelper.GenerateRaspStackTrace(),
                Input = userInput,
                Timestamp = new RaspRuleSampleTimestamp(userInput.Time)
            };
            RaspManager.Instance.SampleRecorder.RecordSample(Id, sample, result, true);
        }

        private bool IsGadgetType(string typeName)
        {
            // typeName must not be null here because Contains is called on it.
            foreach (var gadget in _gadgetTypes)
            {
                if (typeName.Contains(gadget))
                    return true;
            }

            return false;
        }
    }
}
