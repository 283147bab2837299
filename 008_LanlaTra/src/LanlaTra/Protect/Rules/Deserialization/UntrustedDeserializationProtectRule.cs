/*
 * Detects untrusted deserialization in two ways: a deserializer is about to build an object of a
 * known dangerous type, or a process is launched while a listed deserializer method is on the
 * stack. OnDeserializing checks the target type name against a set of gadget type names.
 * OnCommandExecuted looks through a supplied stack for a frame that matches a listed deserializer
 * class and method. Both return at once while Mode is OFF, skip stacks that a protect code
 * exclusion covers, and pass matches to ReportAttack, which records a sanitized sample for the
 * current request. In blocking mode they then throw AttackBlockedException.
 */
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Details;
using LanlaTra.Exclusions;
using LanlaTra.Model.Http;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Protect.Rules.Deserialization
{
    public class UntrustedDeserializationProtectRule : IConfigurableProtectRule
    {
        private readonly ILogger Logger = NLogManager.CreateLogger("UntrustedDeserializationProtectRule");

        /// <summary>
        /// Entries are matched as substrings of the incoming type name, so an assembly-qualified
        /// name such as "System.Data.DataSet, System.Data, ..." still counts as a match.
        /// </summary>
        private static readonly HashSet<string> _gadgetTypes = new HashSet<string>()
        {
            "System.Windows.Data.ObjectDataProvider",
            "System.Security.Principal.WindowsIdentity",
            "System.Workflow.ComponentModel.Serialization.ActivitySurrogateSelector",
            "System.Management.Automation.PSObject",
            "System.DelegateSerializationHolder",
            "Microsoft.IdentityModel.Claims.WindowsClaimsIdentity",
            "System.Windows.Forms.AxHost+State",
            "System.Data.DataSet",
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
        /// Each pair is compared by exact equality with a stack frame's declaring class and method
        /// name, and ".ctor" matches constructor frames.
        /// </summary>
        private static readonly List<ClassMethodPair> _deserializationMethods = new List<ClassMethodPair>()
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

        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IExclusionManager _exclusionManager;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        private readonly IProtectDataSanitizer _protectDataSanitizer;

        public UntrustedDeserializationProtectRule(
            IRequestContext requestContext,
            IProtectSampleRecorder sampleRecorder,
            IExclusionManager exclusionManager,
            IStackTraceProvider stackTraceProvider,
            IProtectRuleModeEvaluator ruleModeEvaluator,
            IProtectDataSanitizer protectDataSanitizer)
        {
            _requestContext = requestContext;
            _sampleRecorder = sampleRecorder;
            _exclusionManager = exclusionManager;
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            _protectDataSanitizer = protectDataSanitizer;
        }

        public string Id => "untrusted-deserialization";

        /// <summary>
        /// Starts as OFF, so both handlers do nothing until Configure has run and set another mode.
        /// </summary>
        public ProtectionMode Mode { get; private set; } = ProtectionMode.OFF;

        public void Configure()
        {
            // Reads the mode from this configuration key for this rule's Id, and the result
            // replaces any mode set earlier.
            Mode = _ruleModeEvaluator.GetMode("protect.rules.untrusted-deserialization.mode", Id);
        }

        public void OnDeserializing(string typeName, string deserializerName)
        {
            if (Mode == ProtectionMode.OFF)
            {
                return;
            }

            // Logs every attempt that reaches this point, before the gadget check, so harmless
            // deserializations are traced as well.
            Logger.Trace(() => "Deserializer '" + deserializerName + "' attempting to deserialize to type '" + typeName + "'.");

            if (!IsGadgetType(typeName))
            {
                return;
            }

            // The stack is captured only after a gadget type has matched, so ordinary
            // deserialization never pays for building a stack trace.
            var stack = _stackTraceProvider.GenerateProtectStackTrace();

            // HasCodeExclusions is checked first, and the stack is matched against exclusions only
            // when at least one protect code exclusion exists.
            if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect) && _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, Id, stack))
            {
                return;
            }

            // The blocking decision is made once and used for both the report and the throw, so
            // the recorded Blocked flag agrees with what actually happens.
            var isBlocking = ProtectHelper.IsInBlockingMode(this);

            // Here the reported input is the type name, and isCommand is false because no process
            // was started.
            ReportAttack(typeName, isBlocking, deserializerName, stack, false);

            if (isBlocking)
            {
                // The report is already recorded at this point, so a blocked attack still leaves a
                // sample.
                throw new AttackBlockedException($"Untrusted deserialization detected by {Id}");
            }
        }

        private void ReportAttack(string userInput, bool shouldBlock, string deserializerName, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, bool isCommand)
        {
            // An attack that is not blocked is recorded as Exploited, not as merely suspected.
            var attackResult = shouldBlock ? RuleAttackResult.Blocked : RuleAttackResult.Exploited;

            // Effective is the inverse of blocking: an attack that is let through is marked as
            // having taken effect.
            var input = new UserInputDTM
            {
                Value = userInput,
                Type = UserInputType.UNKNOWN,

                ConfirmedAttack = true,
                Effective = !shouldBlock
            };

            var details = new UntrustedDeserializationDetailsDTM
            {
                Input = input,
                Deserializer = deserializerName,
                IsCommand = isCommand,
            };

            // The details are sanitized and then serialized, and JRaw wraps them so they are
            // embedded as raw JSON rather than as a quoted string.
            var sample = new ProtectRuleSampleDTM
            {
                Details = new JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(details))),
                Blocked = attackResult == RuleAttackResult.Blocked,
                Stack = stack,
                Input = input,
                Timestamp = new ProtectRuleSampleTimestamp(input.Time),
            };

            // The sample is tied to the current request context under this rule's Id.
            _sampleRecorder.RecordSample(_requestContext.Current, Id, sample, attackResult, true);
        }

        /// <summary>
        /// Returns true at the first gadget name found inside typeName. An empty typeName matches
        /// nothing because no listed name is empty.
        /// </summary>
        private bool IsGadgetType(string typeName)
        {
            foreach (var gadgetType in _gadgetTypes)
            {
                if (typeName.Contains(gadgetType))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike OnDeserializing, the stack is supplied by the caller, and the exclusion check
        /// comes before the deserializer-frame search.
        /// </summary>
        public void OnCommandExecuted(string fileName, string arguments, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (Mode == ProtectionMode.OFF)
            {
                return;
            }

            if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect) && _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, Id, stack))
            {
                return;
            }

            if (!IsWithinDeserializationMethod(stack, out var deserializerName))
            {
                return;
            }

            var isBlocking = ProtectHelper.IsInBlockingMode(this);

            // Joins file and arguments with exactly one space. For example, "cmd.exe" with "/c
            // dir" gives "cmd.exe /c dir", and "cmd.exe" with " /c dir" gives the same. Empty
            // arguments leave a trailing space.
            var processInput = fileName + (arguments.StartsWith(" ", StringComparison.Ordinal) ? string.Empty : " ") + arguments;

            // isCommand is true so the sample shows that a process launch, not a type name,
            // triggered the report.
            ReportAttack(processInput, isBlocking, deserializerName, stack, true);

            if (isBlocking)
            {
                throw new AttackBlockedException($"Untrusted deserialization detected by {Id}");
            }
        }

        /// <summary>
        /// Scans frames in stack order and returns at the first frame that matches any listed pair.
        /// On no match, deserializerName stays null.
        /// </summary>
        private bool IsWithinDeserializationMethod(IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, out string deserializerName)
        {
            deserializerName = null;

            for (int i = 0; i < stack.Count; i++)
            {
                var frame = stack[i];

                for (int j = 0; j < _deserializationMethods.Count; j++)
                {
                    var pair = _deserializationMethods[j];

                    // The class is compared first, so the method name is checked only for pairs
                    // whose class already matches.
                    if (frame.DeclaringClass != pair.ClassName)
                    {
                        continue;
                    }

                    if (frame.MethodName == pair.MethodName)
                    {
                        // Reports the class name only. For example, a BinaryFormatter.Deserialize
                        // frame yields
                        // "System.Runtime.Serialization.Formatters.Binary.BinaryFormatter".
                        deserializerName = pair.ClassName;
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
