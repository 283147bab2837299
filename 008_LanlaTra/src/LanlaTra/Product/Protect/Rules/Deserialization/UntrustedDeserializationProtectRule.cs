/*
 * Watches two kinds of events for the "untrusted-deserialization" rule and turns suspicious ones
 * into recorded attack samples, stopping them by throwing AttackBlockedException when the rule is
 * in blocking mode. OnDeserializing receives a target type name and matches it against a fixed set
 * of gadget type names. OnCommandExecuted receives a launched process and checks whether its stack
 * passes through one of a fixed list of deserializer methods. Both paths do nothing while Mode is
 * OFF, which it stays until Configure runs, and both ask the rule exclusion manager before
 * reporting. ReportAttack builds the shared sample for both paths and marks command-based ones
 * with IsCommand.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using DalteNo.Configuration;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Logs;
using LanlaTra.Product.Protect.Rules.Sql;
using LanlaTra.Product.Shared;

namespace LanlaTra.Product.Protect.Rules.Deserialization
{
    /// <summary>
    /// Mode is the only state that changes after construction; the gadget set and deserializer list
    /// are static and read by every call.
    /// </summary>
    public class UntrustedDeserializationProtectRule : IUntrustedDeserializationProtectRule, IConfigurableProtectRule
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(UntrustedDeserializationProtectRule));

        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IRuleExclusionManager _ruleExclusionManager;
        private readonly Sensors.Product.Shared.IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        private readonly IProtectDataSanitizer _protectDataSanitizer;
        private readonly IContextExclusion[] _contextExclusions;

        /// <summary>
        /// Types that are not constructed by the Deserializer 
        /// </summary>
        private static readonly HashSet<string> GadgetTypes = new HashSet<string>()
        {
            "System.Windows.Data.ObjectDataProvider",
            "System.Security.Principal.WindowsIdentity",
            "System.Workflow.ComponentModel.Serialization.ActivitySurrogateSelector",
            "System.Management.Automation.PSObject",
            "System.DelegateSerializationHolder",
            "Microsoft.IdentityModel.Claims.WindowsClaimsIdentity",
            "System.Windows.Forms.AxHost+State",
            "System.Web.Security.RolePrincipal",
            "System.IdentityModel.Tokens.SessionSecurityToken",
            "System.Web.UI.MobileControls.SessionViewState+SessionViewStateHistoryItem",
            "System.Drawing.Design.ToolboxItemContainer+ToolboxItemSerializer",
            "System.Security.Claims.ClaimsPrincipal",
            "System.Runtime.Remoting.ObjRef",
            "System.Configuration.Install.AssemblyInstaller",
            "System.Activities.Presentation.WorkflowDesigner",
            "System.Windows.ResourceDictionary",
            "System.Windows.Forms.BindingSource",
            "Microsoft.Exchange.Management.SystemManager.WinForms.ExchangeSettingsProvider",
            "System.Data.DataViewManager",
            "System.Xml.XmlDocument",
            "System.Xml.XmlDataDocument"
        };

        /// <summary>
        /// Deserialization methods that are not sealed and can be overriddent by malicious code.
        /// </summary>
        private static readonly List<ClassMethodPair> DeserializationMethods = new List<ClassMethodPair>()
        {
            new ClassMethodPair("Newtonsoft.Json.JsonSerializer", "DeserializeInternal"),
            new ClassMethodPair("Newtonsoft.Json.JsonConvert", "DeserializeObject"),
            new ClassMethodPair("System.Runtime.Serialization.Formatters.Binary.ObjectReader", "Deserialize"),
            new ClassMethodPair("System.Runtime.Serialization.Formatters.Binary.BinaryFormatter", "Deserialize"),
            new ClassMethodPair("System.Web.UI.ObjectStateFormatter", "Deserialize"),
            new ClassMethodPair("System.Web.UI.LosFormatter", "Deserialize"),
            new ClassMethodPair("System.Runtime.Serialization.DataContractSerializer", "ReadObject"),
            new ClassMethodPair("System.Runtime.Serialization.Json.DataContractJsonSerializer", "ReadObject"),
            new ClassMethodPair("System.Xml.Serialization.XmlSerializer", ".ctor"),
            new ClassMethodPair("System.Runtime.Serialization.XmlObjectSerializer", "ReadObject"),
            new ClassMethodPair("System.Runtime.Serialization.NetDataContractSerializer", "Deserialize"),
            new ClassMethodPair("System.Web.Script.Serialization.JavaScriptSerializer", "Deserialize"),
            new ClassMethodPair("System.Runtime.Serialization.Formatters.Soap.SoapFormatter", "Deserialize")
        };

        public string Id => "untrusted-deserialization";

        public ProtectionMode Mode
        {
            get;
            private set;
        }

        public UntrustedDeserializationProtectRule(IThreadDataContainer threadDataContainer, IProtectSampleRecorder sampleRecorder, 
            IRuleExclusionManager ruleExclusionManager, Sensors.Product.Shared.IStackTraceProvider stackTraceProvider, IProtectRuleModeEvaluator ruleModeEvaluator, IProtectDataSanitizer protectDataSanitizer,
            IEnumerable<IContextExclusion> contextExclusions)
        {
            _threadDataContainer = threadDataContainer;
            _sampleRecorder = sampleRecorder;
            _ruleExclusionManager = ruleExclusionManager;
            // Starts OFF so both event handlers return immediately until Configure sets a real
            // mode.
            Mode = ProtectionMode.OFF;
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            _protectDataSanitizer = protectDataSanitizer;
            // A null sequence becomes an empty array, so the exclusion loop in OnDeserializing
            // never has to check for null.
            _contextExclusions = contextExclusions?.ToArray() ?? Array.Empty<IContextExclusion>();
        }

        public void Configure()
        {
            // Each call re-reads the setting, so Mode can change between events.
            Mode = _ruleModeEvaluator.GetMode("protect.rules.untrusted-deserialization.mode", Id);
        }

        public void OnDeserializing(string typeName, string deserializerName)
        {
            if(Mode == ProtectionMode.OFF)
            {
                return;
            }

            // The lambda overload defers building the message until trace logging is actually
            // enabled.
            Logger.Trace(() => "Deserializer '" + deserializerName + "' attempting to deserialize to type '" + typeName + "'.");

            // Type names outside the gadget set pass through with no further work, not even
            // exclusion checks.
            if (IsGadgetType(typeName))
            {
                for (int i = 0; i < _contextExclusions.Length; i++)
                {
                    // The first exclusion that matches ends processing: later exclusions are not
                    // asked and nothing is recorded.
                    if (_contextExclusions[i].IsExcluded(typeName, deserializerName, _threadDataContainer))
                    {
                        Logger.Trace(_contextExclusions[i].GetType().Name + " excluded type '" + typeName + "' from further deserialization processing.");
                        return;
                    }
                }

                IThreadData threadData = _threadDataContainer.ThreadData;
                // The stack is generated only after context exclusions pass, and the same stack
                // feeds both the rule exclusion check and the reported sample.
                IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack = _stackTraceProvider.GenerateProtectStackTrace();
                if (_ruleExclusionManager.IsExcluded(Id, threadData.Request, threadData.RequestActivity, stack))
                {
                    return;
                }

                // Recording happens before the throw, so a blocked attempt still produces a
                // sample, marked Blocked.
                bool shouldBlock = this.IsInBlockingMode();
                ReportAttack(typeName, shouldBlock, deserializerName, stack, false);

                if (shouldBlock)
                {
                    throw new AttackBlockedException("Untrusted deserialization detected by " + Id);
                }
            }
        }

        public void OnCommandExecuted(string fileName, string arguments, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (Mode == ProtectionMode.OFF)
            {
                return;
            }

            IThreadData threadData = _threadDataContainer.ThreadData;
            // Unlike OnDeserializing, the stack comes from the caller, and exclusions are checked
            // before the stack is scanned for a deserializer.
            if (_ruleExclusionManager.IsExcluded(Id, threadData.Request, threadData.RequestActivity, stack))
            {
                return;
            }

            // A command launched outside any listed deserializer frame is ignored by this rule.
            if (!IsWithinDeserializationMethod(stack, out string deserializerName))
            {
                return;
            }

            bool shouldBlock = this.IsInBlockingMode();

            // Rebuilds the command line as one string, adding a space only when arguments lacks a
            // leading one: "cmd.exe" with "/c dir" gives "cmd.exe /c dir", and with " /c dir"
            // gives the same result.
            string userInput = fileName + (arguments.StartsWith(" ", StringComparison.Ordinal) ? String.Empty : " ") + arguments;

            ReportAttack(userInput, shouldBlock, deserializerName, stack, true);

            if (shouldBlock)
            {
                throw new AttackBlockedException("Untrusted deserialization detected by " + Id);
            }
        }

        private void ReportAttack(string userInput, bool shouldBlock, string deserializerName, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, bool isCommand)
        {
            // The result is Blocked when shouldBlock is set, otherwise Exploited. The input is
            // always flagged as a confirmed attack and counts as Effective only when it was not
            // blocked.
            RuleAttackResult attackResult = shouldBlock ? RuleAttackResult.Blocked : RuleAttackResult.Exploited;
            var input = new UserInputDTM() { Value = userInput, Type = UserInputType.UNKNOWN, ConfirmedAttack = true, Effective = !shouldBlock };
            var details = new UntrustedDeserializationDetailsDTM() { Input = input, Deserializer = deserializerName, IsCommand = isCommand };
            // Details are sanitized before being serialized to JSON and wrapped in JRaw, so the
            // sample carries already-rendered JSON. The timestamp is taken from the input's own
            // Time.
            var sample = new ProtectRuleSampleDTM() { Details = new Newtonsoft.Json.Linq.JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(details))), Blocked = attackResult == RuleAttackResult.Blocked, Stack = stack, Input = input, Timestamp = new ProtectRuleSampleTimestamp(input.Time) };
            _sampleRecorder.RecordSample(ProtectInfo.Create(_threadDataContainer.ThreadData), "untrusted-deserialization", sample, attackResult, true);
        }

        /// <summary>
        /// Matches by ordinal, case-sensitive substring rather than equality, so names that embed a
        /// gadget type also match. For example,
        /// "System.Collections.Generic.List`1[System.Xml.XmlDocument]" contains
        /// "System.Xml.XmlDocument" and returns true.
        /// </summary>
        private bool IsGadgetType(string typeName)
        {
            foreach (string gadgetType in GadgetTypes)
            {
                if (typeName.Contains(gadgetType))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Walks frames in stack order and compares each against every listed class and method pair
        /// by exact string equality. The first matching frame decides, and only its class name is
        /// reported, not the method. The XmlSerializer entry uses ".ctor", so it matches
        /// constructor frames. An empty stack returns false with deserializerName left null.
        /// </summary>
        private bool IsWithinDeserializationMethod(IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, [NotNullWhen(true)] out string? deserializerName)
        {
            deserializerName = null;
            for (int i = 0; i < stack.Count; i++)
            {
                ProtectionRuleSampleStackTraceElement element = stack[i];
                for (int j = 0; j < DeserializationMethods.Count; j++)
                {
                    ClassMethodPair classMethodPair = DeserializationMethods[j];
                    if (element.DeclaringClass == classMethodPair.ClassName && element.MethodName == classMethodPair.MethodName)
                    {
                        deserializerName = classMethodPair.ClassName;
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
