/*
 * Reports, and in blocking mode stops, two kinds of event. One is deserialization of a type whose
 * name contains a known gadget type. The other is a process launch made while a known deserializer
 * method is on the call stack. OnDeserializing tests the type name first and takes a stack trace
 * only after that. OnCommandExecuted gets its stack from the caller and scans it for a frame from
 * the deserializer list. Both need Configure to set a mode other than NOT_CONFIGURED or OFF, and
 * both skip code exclusions. Both record through ReportAttack, then throw AttackBlockedException
 * when blocking.
 */
using System;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.Exclusions;
using LanlaTra.Sensors.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UntrustedDeserializationDetailsDTM = DalteNo.TeamServerMessages.Details.UntrustedDeserializationDetailsDTM;

namespace LanlaTra.Protect.Rules.Deserialization
{
    public class UntrustedDeserializationProtectRule : IConfigurableProtectRule
    {
        public string Id { get => "untrusted-deserialization"; }
        public ProtectionMode Mode { get; private set; }

        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IExclusionManager _exclusionManager;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;

        public UntrustedDeserializationProtectRule(
            IRequestContext requestContext,
            IProtectSampleRecorder sampleRecorder,
            IExclusionManager exclusionManager,
            IStackTraceProvider stackTraceProvider,
            IProtectRuleModeEvaluator ruleModeEvaluator)
        {
            _requestContext = requestContext;
            _sampleRecorder = sampleRecorder;
            _exclusionManager = exclusionManager;
            // Starting at NOT_CONFIGURED makes both entry points return at once until Configure
            // assigns a mode.
            Mode = ProtectionMode.NOT_CONFIGURED;
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
        }

        // Known deserialization gadget types
        private static readonly HashSet<string> _gadgetTypes = new HashSet<string>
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
        /// Frames are compared with these pairs by exact class and method name. XmlSerializer is
        /// listed by its constructor, ".ctor". On a match, the class name becomes the reported
        /// deserializer.
        /// </summary>
        private static readonly List<ClassMethodPair> _deserializationMethods = new List<ClassMethodPair>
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


        public void Configure(IConfiguration config, AppCreationSettings appSettings)
        {
            Mode = _ruleModeEvaluator.GetMode(
                config,
                "protect.rules.untrusted-deserialization.mode",
                Id,
                null,
                null);
        }

        /// <summary>
        /// Implements the enhance finding of https://docs.microsoft.com/en-us/dotnet/standard/serialization/binaryformatter-security-guide#enhanced-finding
        /// </summary>
        public void OnDeserializing(string typeName, string deserializerName)
        {
            // Checked first so an unconfigured or disabled rule never pays for a stack trace.
            if (Mode == ProtectionMode.NOT_CONFIGURED || Mode == ProtectionMode.OFF)
            {
                return;
            }

            // The gadget test runs before the stack trace is generated, so only suspected gadget
            // types cost a trace.
            if (!IsGadgetType(typeName))
            {
                return;
            }

            var stack = _stackTraceProvider.GenerateProtectStackTrace();

            // HasCodeExclusions is asked first, so the stack is compared only when some code
            // exclusion exists.
            if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect) &&
                _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, Id, stack))
            {
                return;
            }

            var shouldBlock = ProtectHelper.IsInBlockingMode(this);
            // The type name is reported as the input value, with isCommand false to mark a
            // deserialization event rather than a launched command.
            ReportAttack(typeName, shouldBlock, deserializerName, stack, false);
            if (shouldBlock)
            {
                throw new AttackBlockedException("Untrusted deserialization detected");
            }
        }

        /// <summary>
        /// Builds one sample for both entry points. userInput is a type name or a command line, and
        /// isCommand tells them apart in the details.
        /// </summary>
        private void ReportAttack(
            string userInput,
            bool shouldBlock,
            string deserializerName,
            List<ProtectionRuleSampleStackTraceElement> stack,
            bool isCommand)
        {
            // Blocking maps to EXPLOITED and monitoring to PROBED. Blocked is then derived from
            // this result, so it always equals shouldBlock.
            RuleAttackResult result = shouldBlock ? RuleAttackResult.EXPLOITED : RuleAttackResult.PROBED;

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
                IsCommand = isCommand
            };

            var sample = new ProtectRuleSampleDTM()
            {
                Details = new JRaw(JsonUtil.SerializeObject(details)),
                Blocked = result == RuleAttackResult.EXPLOITED,
                Stack = stack,
                Input = input,
                Timestamp = new ProtectRuleSampleTimestamp(input.Time)
            };

            // The sample is attached to whatever request context is current on the calling thread.
            _sampleRecorder.RecordSample(_requestContext.Current, Id, sample, result, true);
        }

        /// <summary>
        /// Ordinal, case-sensitive substring test over every listed name, so assembly-qualified
        /// names match. Example: "System.Data.DataSet, System.Data" contains "System.Data.DataSet"
        /// and returns true. That is why the set is scanned rather than looked up.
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
        /// Like OnDeserializing, this returns at once when the rule is not configured or is OFF.
        /// </summary>
        public void OnCommandExecuted(
            string fileName,
            string arguments,
            List<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (Mode == ProtectionMode.NOT_CONFIGURED || Mode == ProtectionMode.OFF)
            {
                return;
            }

            // Exclusions are checked before the stack scan, so excluded code never reaches
            // IsWithinDeserializationMethod.
            if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect) &&
                _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, Id, stack))
            {
                return;
            }

            if (!IsWithinDeserializationMethod(stack, out var deserializerName))
            {
                return;
            }

            var shouldBlock = ProtectHelper.IsInBlockingMode(this);
            // Example: fileName "cmd.exe" and arguments "/c calc" give "cmd.exe /c calc".
            // Arguments that already start with a space get no second one.
            var separator = arguments.StartsWith(" ", StringComparison.Ordinal) ? string.Empty : " ";
            // not exact command removes any quotes around the executable
            // this is a limitation of the runtime, not our code.
            var exactCommand = fileName + separator + arguments;
            // The command line itself is reported as the input, with isCommand true.
            ReportAttack(exactCommand, shouldBlock, deserializerName, stack, true);
            if (shouldBlock)
            {
                throw new AttackBlockedException("Untrusted deserialization detected");
            }
        }

        /// <summary>
        /// Scans frames in list order, and within each frame the deserializer pairs in list order.
        /// It returns true at the first frame matching any pair. deserializerName stays null when
        /// it returns false.
        /// </summary>
        private bool IsWithinDeserializationMethod(
            List<ProtectionRuleSampleStackTraceElement> stack,
            out string deserializerName)
        {
            deserializerName = null;

            for (int i = 0; i < stack.Count; i++)
            {
                var frame = stack[i];
                for (int j = 0; j < _deserializationMethods.Count; j++)
                {
                    var deserializerMethod = _deserializationMethods[j];
                    if (frame.DeclaringClass == deserializerMethod.ClassName &&
                        frame.MethodName == deserializerMethod.MethodName)
                    {
                        deserializerName = deserializerMethod.ClassName;
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
