/*
 * Detects untrusted deserialization in two ways: OnDeserializing flags a target type whose name
 * contains an entry of GadgetTypes, and OnCommandExecuted flags a process launch whose stack
 * passes through a method in DeserializationMethods. Both paths do nothing while Mode is OFF, and
 * Mode stays OFF until Configure runs. Each path then checks exclusions, decides once whether to
 * block, records a sample through ReportAttack, and throws AttackBlockedException when blocking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using LanlaTra.Product.Shared;
using Newtonsoft.Json.Linq;
using NLog;

namespace LanlaTra.Product.Protect.Rules.Deserialization
{
	// https://cwe.mitre.org/data/definitions/502.html
	public class UntrustedDeserializationProtectRule : IUntrustedDeserializationProtectRule, IConfigurableProtectRule
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(UntrustedDeserializationProtectRule));

		private readonly IThreadDataContainer _threadDataContainer;
		private readonly IProtectSampleRecorder _sampleRecorder;
		private readonly IRuleExclusionManager _ruleExclusionManager;
		private readonly IStackTraceProvider _stackTraceProvider;
		private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
		private readonly IProtectDataSanitizer _protectDataSanitizer;
		/// <summary>
		/// Copied to an array at construction and checked in order; the first exclusion that
		/// matches ends processing.
		/// </summary>
		private readonly IContextExclusion[] _contextExclusions;

		/// <summary>
		/// Matched by substring, not by set lookup. For example, "System.Xml.XmlDocument" also
		/// matches "System.Xml.XmlDocumentFragment" and any assembly-qualified form of the type
		/// name.
		/// </summary>
		private static readonly HashSet<string> GadgetTypes = new HashSet<string>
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
		/// Stack frames are compared to these pairs by exact class and method name. The ".ctor"
		/// entry matches constructor frames of XmlSerializer.
		/// </summary>
		private static readonly List<ClassMethodPair> DeserializationMethods = new List<ClassMethodPair>
        {
            // third-party
            new ClassMethodPair("Newtonsoft.Json.JsonSerializer", "DeserializeInternal"),
            new ClassMethodPair("Newtonsoft.Json.JsonConvert", "DeserializeObject"),

            // .NET Framework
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

		public UntrustedDeserializationProtectRule(
			IThreadDataContainer threadDataContainer,
			IProtectSampleRecorder sampleRecorder,
			IRuleExclusionManager ruleExclusionManager,
			IStackTraceProvider stackTraceProvider,
			IProtectRuleModeEvaluator ruleModeEvaluator,
			IProtectDataSanitizer protectDataSanitizer,
			IEnumerable<IContextExclusion> contextExclusions)
		{
			_threadDataContainer = threadDataContainer;
			_sampleRecorder = sampleRecorder;
			_ruleExclusionManager = ruleExclusionManager;
			_stackTraceProvider = stackTraceProvider;
			_ruleModeEvaluator = ruleModeEvaluator;
			_protectDataSanitizer = protectDataSanitizer;
			// A null sequence becomes an empty array, so the loop in OnDeserializing needs no null
			// check.
			_contextExclusions = contextExclusions?.ToArray() ?? Array.Empty<IContextExclusion>();
		}

		public string Id => "untrusted-deserialization";
		public ProtectionMode Mode { get; private set; } = ProtectionMode.OFF;

		public void Configure()
		{
			// Reads the mode from configuration under this key. Calling Configure again re-reads
			// the setting.
			Mode = _ruleModeEvaluator.GetMode("protect.rules.untrusted-deserialization.mode", Id);
		}

		/// <summary>
		/// Checks run in order of cost: mode, gadget match, context exclusions, and only then the
		/// stack trace and rule exclusions.
		/// </summary>
		public void OnDeserializing(string typeName, string deserializerName)
		{
			if (Mode == ProtectionMode.OFF)
				return;

			Logger.Trace(() => $"Deserializer '{deserializerName}' attempting to deserialize to type '{typeName}'.");

			if (!IsGadgetType(typeName))
				return;

			// An excluded type leaves only a trace message; nothing is recorded and nothing is
			// thrown.
			for (var i = 0; i < _contextExclusions.Length; i++)
			{
				if (!_contextExclusions[i].IsExcluded(typeName, deserializerName, _threadDataContainer))
					continue;

				Logger.Trace($"{_contextExclusions[i].GetType().Name} excluded type '{typeName}' from further deserialization processing.");
				return;
			}

			// The stack trace is built only after the cheaper filters pass, because the rule
			// exclusions need it.
			var stackTrace = _stackTraceProvider.GenerateProtectStackTrace();

			var threadData = _threadDataContainer.ThreadData;
			if (_ruleExclusionManager.IsExcluded(Id, threadData.Request, threadData.RequestActivity, stackTrace))
				return;

			// Computed once so that the recorded result and the decision to throw always agree.
			var shouldBlock = ProtectHelper.IsInBlockingMode(this);

			// The type name is reported as the input, with isCommand false.
			ReportAttack(typeName, shouldBlock, deserializerName, stackTrace, false);

			// The sample is recorded before the throw, so blocked attempts are still reported.
			if (shouldBlock)
				throw new AttackBlockedException($"Untrusted deserialization detected by {Id}");
		}

		public void OnCommandExecuted(string fileName, string arguments, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
		{
			// Like OnDeserializing, a disabled rule returns at once. Unlike it, this path does not
			// check the context exclusions before the rule exclusions.
			if (Mode == ProtectionMode.OFF)
				return;

			IThreadData threadData = _threadDataContainer.ThreadData;
			if (_ruleExclusionManager.IsExcluded(Id, threadData.Request, threadData.RequestActivity, stack))
				return;

			// A command launch is reported only when some frame of its stack belongs to a listed
			// deserializer.
			if (!IsWithinDeserializationMethod(stack, out string deserializerName))
				return;

			bool shouldBlock = ProtectHelper.IsInBlockingMode(this);
			// Adds a space only if one is not already there. "cmd.exe" with "/c dir" gives
			// "cmd.exe /c dir"; with " /c dir" it gives the same string.
			string userInput = fileName + (arguments.StartsWith(" ", StringComparison.Ordinal) ? string.Empty : " ") + arguments;
			ReportAttack(userInput, shouldBlock, deserializerName, stack, true);

			if (shouldBlock)
				throw new AttackBlockedException($"Untrusted deserialization detected by {Id}");
		}

		private void ReportAttack(string userInput, bool shouldBlock, string deserializerName, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, bool isCommand)
		{
			// Effective is true only when the call is allowed to go on, that is, when not
			// blocking.
			var input = new UserInputDTM
			{
				Value = userInput,
				Type = UserInputType.UNKNOWN,
				ConfirmedAttack = true,
				Effective = !shouldBlock
			};

			// Only two outcomes are possible here: Blocked when blocking, otherwise Exploited.
			var result = shouldBlock ? RuleAttackResult.Blocked : RuleAttackResult.Exploited;

			var details = new UntrustedDeserializationDetailsDTM
			{
				Input = input,
				Deserializer = deserializerName,
				IsCommand = isCommand,
			};

			// The details are sanitized before they are serialized to JSON and embedded raw.
			// Blocked is derived from result, and the timestamp comes from input.Time.
			_sampleRecorder.RecordSample(ProtectInfo.Create(_threadDataContainer.ThreadData), Id, new ProtectRuleSampleDTM
			{
				Details = new JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(details))),
				Blocked = result == RuleAttackResult.Blocked,
				Stack = stack,
				Input = input,
				Timestamp = new ProtectRuleSampleTimestamp(input.Time)
			}, result, true);
		}

		/// <summary>
		/// Makes a linear, case-sensitive ordinal substring scan over every entry and returns on
		/// the first hit.
		/// </summary>
		private bool IsGadgetType(string typeName)
		{
			foreach (string gadgetType in GadgetTypes)
			{
				if (typeName.Contains(gadgetType))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Frames are scanned from index 0, so the first matching frame decides. The reported name
		/// is the class, not the method. An empty stack returns false and leaves the name null.
		/// </summary>
		private bool IsWithinDeserializationMethod(IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, out string deserializerName)
		{
			deserializerName = null;
			for (int i = 0; i < stack.Count; i++)
			{
				ProtectionRuleSampleStackTraceElement element = stack[i];
				for (int j = 0; j < DeserializationMethods.Count; j++)
				{
					ClassMethodPair classAndMethod = DeserializationMethods[j];
					if (element.DeclaringClass == classAndMethod.ClassName
						&& element.MethodName == classAndMethod.MethodName)
					{
						deserializerName = classAndMethod.ClassName;
						return true;
					}
				}
			}

			return false;
		}
	}
}
