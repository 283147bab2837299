/*
 * Detects untrusted deserialization through two entry points: OnDeserializing checks the target
 * type name against a fixed set of gadget type names, and OnCommandExecuted checks whether a
 * command was launched from within a known deserializer method on the stack. Both run only after
 * Configure has set Mode away from OFF. Both pass through exclusion checks, report a sample
 * through ReportAttack, and throw AttackBlockedException when the rule is blocking. The thread
 * data container supplies the current request state that exclusions and sample recording depend
 * on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using LanlaTra.Product.Shared;
using NLog;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Product.Protect.Rules.Deserialization
{
	/// <summary>
	/// Protects against untrusted deserialization. Covers <see cref="LanlaTra.Product.Deserialization.UntrustedDeserializationRule"/> by checking the class being deserialized
	/// against known gadget classes. Covers <see cref="LanlaTra.Product.Command.UntrustedCommandRule"/> by checking a stack frame for a gadget deserialization method.
	/// </summary>
	public partial class UntrustedDeserializationProtectRule : IUntrustedDeserializationProtectRule, IConfigurableProtectRule
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(UntrustedDeserializationProtectRule));
		private readonly IThreadDataContainer _threadDataContainer;
		private readonly IProtectSampleRecorder _sampleRecorder;
		private readonly IRuleExclusionManager _ruleExclusionManager;
		private readonly IStackTraceProvider _stackTraceProvider;
		private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
		private readonly IProtectDataSanitizer _protectDataSanitizer;
		/// <summary>
		/// Held as an array so OnDeserializing can walk it with an index loop; the constructor
		/// swaps a null sequence for an empty array, so that loop never sees null.
		/// </summary>
		private readonly IContextExclusion[] _contextExclusions;

		/// <summary>
		/// Matched by substring in IsGadgetType, not by exact lookup, so the hash structure is not
		/// used for speed here.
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

		// Methods in stacktrace to check for, for sensors that do not detect via internal API's.
		private static readonly List<ClassMethodPair> DeserializationMethods = new List<ClassMethodPair>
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

		/// <summary>
		/// All dependencies are stored as given, except that contextExclusions is copied into an
		/// array.
		/// </summary>
		public UntrustedDeserializationProtectRule(IThreadDataContainer threadDataContainer, IProtectSampleRecorder sampleRecorder, IRuleExclusionManager ruleExclusionManager,
			IStackTraceProvider stackTraceProvider, IProtectRuleModeEvaluator ruleModeEvaluator, IProtectDataSanitizer protectDataSanitizer, IEnumerable<IContextExclusion> contextExclusions)
		{
			_threadDataContainer = threadDataContainer;
			_sampleRecorder = sampleRecorder;
			_ruleExclusionManager = ruleExclusionManager;
			_stackTraceProvider = stackTraceProvider;
			_ruleModeEvaluator = ruleModeEvaluator;
			_protectDataSanitizer = protectDataSanitizer;
			_contextExclusions = contextExclusions?.ToArray() ?? new IContextExclusion[] { };
		}

		/// <summary>
		/// Used as the rule key for exclusions, sample recording and the blocked-exception message.
		/// </summary>
		public string Id => "untrusted-deserialization";

		/// <summary>
		/// Starts as OFF, so both hooks return at once until Configure has been called.
		/// </summary>
		public ProtectionMode Mode { get; private set; } = ProtectionMode.OFF;

		public void Configure()
		{
			// Re-evaluated on each call, so calling Configure again picks up a changed setting.
			Mode = _ruleModeEvaluator.GetMode("protect.rules.untrusted-deserialization.mode", Id);
		}

		public void OnDeserializing(string typeName, string deserializerName)
		{
			if (Mode == ProtectionMode.OFF)
			{
				return;
			}

			Logger.Trace(() => $"Deserializer '{deserializerName}' attempting to deserialize to type '{typeName}'.");

			// Cheap string checks come before the context exclusions and before any stack trace is
			// built, so ordinary deserialization costs little.
			if (!IsGadgetType(typeName))
			{
				return;
			}

			// The first exclusion that matches ends the check; later exclusions are not asked.
			for (var i = 0; i < _contextExclusions.Length; i++)
			{
				if (_contextExclusions[i].IsExcluded(typeName, deserializerName, _threadDataContainer))
				{
					Logger.Trace($"{_contextExclusions[i].GetType().Name} excluded type '{typeName}' from further deserialization processing.");
					return;
				}
			}

			// The stack is only generated for a gadget type that no context exclusion matched, and
			// the same stack is then used for the rule exclusion and the sample.
			IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack = _stackTraceProvider.GenerateProtectStackTrace();
			IThreadData threadData = _threadDataContainer.ThreadData;

			if (_ruleExclusionManager.IsExcluded(Id, threadData.Request, threadData.RequestActivity, stack))
			{
				return;
			}
			// Reporting happens before the throw, so a blocked attempt is still recorded.
			var shouldBlock = ProtectHelper.IsInBlockingMode(this);
			ReportAttack(typeName, shouldBlock, deserializerName, stack, false);

			if (shouldBlock)
			{
				throw new AttackBlockedException($"Untrusted deserialization detected by {Id}");
			}
		}

		public void OnCommandExecuted(string fileName, string arguments, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
		{
			// Like OnDeserializing, a disabled rule returns before any other work.
			if (Mode == ProtectionMode.OFF)
			{
				return;
			}

			// Unlike OnDeserializing, the stack comes from the caller, and rule exclusions are
			// checked before the stack is searched for a deserializer.
			IThreadData threadData = _threadDataContainer.ThreadData;

			if (_ruleExclusionManager.IsExcluded(Id, threadData.Request, threadData.RequestActivity, stack))
			{
				return;
			}

			if (!IsWithinDeserializationMethod(stack, out var deserializerName))
			{
				return;
			}

			bool shouldBlock = ProtectHelper.IsInBlockingMode(this);
			// Adds a space only when arguments lack a leading one: "cmd.exe" with "/c dir" gives
			// "cmd.exe /c dir", and with " /c dir" it gives the same string.
			string separator = arguments.StartsWith(" ", StringComparison.Ordinal) ? string.Empty : " ";
			string command = fileName + separator + arguments;
			// The rebuilt command line is reported as the user input, and isCommand marks the
			// sample as coming from the command path.
			ReportAttack(command, shouldBlock, deserializerName, stack, true);

			if (shouldBlock)
			{
				throw new AttackBlockedException($"Untrusted deserialization detected by {Id}");
			}
		}

		private void ReportAttack(string userInput, bool shouldBlock, string deserializerName, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, bool isCommand)
		{
			// Not blocking means the attack is reported as Exploited, so monitor mode still
			// records a sample.
			RuleAttackResult attackResult = shouldBlock ? RuleAttackResult.Blocked : RuleAttackResult.Exploited;
			// Effective is the inverse of blocking, so a sample in monitor mode counts as an
			// effective attack.
			UserInputDTM userInputDTM = new UserInputDTM
			{
				Value = userInput,
				Type = UserInputType.UNKNOWN,
				ConfirmedAttack = true, // Order of execution always places after matching occurs.
				Effective = !shouldBlock
			};
			UntrustedDeserializationDetailsDTM details = new UntrustedDeserializationDetailsDTM
			{
				Input = userInputDTM,
				Deserializer = deserializerName,
				IsCommand = isCommand
			};
			// Details are sanitized, serialized to JSON and wrapped in JRaw so the string is
			// embedded as raw JSON rather than as an escaped string.
			ProtectRuleSampleDTM sample = new ProtectRuleSampleDTM
			{
				Details = new Newtonsoft.Json.Linq.JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(details))),
				Blocked = attackResult == RuleAttackResult.Blocked,
				Stack = stack,
				Input = userInputDTM,
				Timestamp = new ProtectRuleSampleTimestamp(userInputDTM.Time)
			};

			// ProtectInfo is built from the current thread data, so this must run on the thread
			// that handled the request.
			_sampleRecorder.RecordSample(ProtectInfo.Create(_threadDataContainer.ThreadData), Id, sample, attackResult, true);
		}

		/// <summary>
		/// Searches frames in stack order and, within each frame, the DeserializationMethods list,
		/// so the first matching frame decides the result. Class and method names must match
		/// exactly, and deserializerName gets the class name, not the method. An empty stack
		/// returns false with deserializerName left null.
		/// </summary>
		private bool IsWithinDeserializationMethod(IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, out string deserializerName)
		{
			deserializerName = null;
			foreach (var element in stack)
			{
				foreach (var classAndMethod in DeserializationMethods)
				{
					if (element.DeclaringClass == classAndMethod.ClassName && element.MethodName == classAndMethod.MethodName)
					{
						deserializerName = classAndMethod.ClassName;
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Returns true if any gadget name appears anywhere in typeName. For example, a generic
		/// type name whose argument is System.Windows.Data.ObjectDataProvider still matches. An
		/// empty typeName matches nothing.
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
	}
}
