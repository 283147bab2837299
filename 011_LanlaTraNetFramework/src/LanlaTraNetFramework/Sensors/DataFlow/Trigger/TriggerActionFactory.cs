/*
 * Builds the data-flow action for a trigger rule as a ComposableTriggerAction. The action combines
 * an optional pre-evaluation, an evaluator chosen by rule name and a default event creator;
 * "stored-xss" instead gets a no-op action. The constructor builds one PropagatorActionFactory
 * from the same config, snapshot creator, stack trace cache, assess context and application info.
 * XXE evaluators call into it lazily to make a propagator action for their rule.
 * GetDtdAllowedDetector chooses, per XML API signature, the object that judges whether DTD
 * processing is allowed.
 */
using System;
using System.Collections.Generic;
using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.Reporting;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors;
using LanlaTra.Sensors.ActionMap;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.DataFlow.Trigger;
using LanlaTra.Sensors.DataFlow.Trigger.UntrustedDeserialization;
using LanlaTra.Sensors.DataFlow.Trigger.UntrustedDeserialization.Validators;
using LanlaTra.Sensors.DataFlow.Trigger.Xxe;
using LanlaTra.Sensors.Exclusions;
using LanlaTra.Sensors.Model;
using LanlaTra.Utilities;
using LanlaTraNetFramework.Sensors.DataFlow.Trigger.UntrustedDeserialization.Validators;
using LanlaTraNetFramework.Sensors.DataFlow.Trigger.Xxe;

namespace LanlaTraNetFramework.Sensors.DataFlow.Trigger
{
	public class TriggerActionFactory
	{
		private readonly IAgentContext _agentContext;
		private readonly SensorsInitState _sensorInitState;
		private readonly IEnumerable<ISensorPlugin> _sensorPlugins;
		private readonly IVulnerabilityReporter _vulnerabilityReporter;
		private readonly IExclusionManager _exclusionManager;
		private readonly IDataStructureFactory _dataStructureFactory;
		private readonly IConfig _config;
		private readonly IStackTraceCache _stackTraceCache;
		private readonly ILoggingExtensions _loggingExtensions;
		/// <summary>
		/// A single instance is shared by every XXE rule this factory builds.
		/// </summary>
		private readonly PropagatorActionFactory _propagatorActionFactory;
		private readonly ISnapshotCreator _snapshotCreator;

		public TriggerActionFactory(
			SensorsInitState sensorInitState,
			IEnumerable<ISensorPlugin> sensorPlugins,
			IAgentContext agentContext,
			IVulnerabilityReporter vulnerabilityReporter,
			IExclusionManager exclusionManager,
			IDataStructureFactory dataStructureFactory,
			IConfig config,
			IStackTraceCache stackTraceCache,
			ILoggingExtensions loggingExtensions,
			ISnapshotCreator snapshotCreator)
		{
			_agentContext = agentContext;
			_sensorInitState = sensorInitState;
			_sensorPlugins = sensorPlugins;
			_vulnerabilityReporter = vulnerabilityReporter;
			_exclusionManager = exclusionManager;
			_dataStructureFactory = dataStructureFactory;
			_config = config;
			_stackTraceCache = stackTraceCache;
			_loggingExtensions = loggingExtensions;
			_snapshotCreator = snapshotCreator;
			// The constructor dereferences agentContext and sensorInitState here, so both must be
			// non-null. A null Application only leaves the propagator virtual path empty.
			_propagatorActionFactory = new PropagatorActionFactory(
				config,
				_agentContext.Assess,
				_sensorInitState.Application,
				_snapshotCreator,
				_stackTraceCache);
		}

		public IDataFlowAction Create(TriggerRule rule)
		{
			if (rule.Name == "stored-xss")
			{
				// not applicable to windows
				return new DoNothingAction();
			}

			// Stays null for rules that are neither crypto-bad-mac nor require header checking
			// disabled. crypto-bad-mac is tested first, so it wins if both apply.
			IBeforeTriggerEvaluation triggerPreEvaluation = null;
			if (rule.Name == "crypto-bad-mac")
			{
				triggerPreEvaluation = new LimitCryptoBadMacFindings(_sensorInitState, _stackTraceCache);
			}
			else if (rule.RequiresSystemWebHeaderCheckingDisabled)
			{
				triggerPreEvaluation = new CancelOnHeaderCheckingEnabled(_sensorInitState);
			}

			ITriggerEvaluator triggerEvaluator;
			if (rule.Name == "xxe")
			{
				// XmlTextReader.set_XmlResolver gets a dedicated evaluator. Other xxe signatures
				// wrap the default evaluator with a DTD detector, which may be null, and a
				// propagator builder.
				if (rule.MethodSignature == "void System.Xml.XmlTextReader.set_XmlResolver(System.Xml.XmlResolver)")
				{
					triggerEvaluator = new XxeSetXmlResolverTriggerEvaluator(_agentContext.Assess);
				}
				else
				{
					// The lambda captures rule and builds the propagator action only when the
					// evaluator invokes it.
					triggerEvaluator = new XxeTriggerEvaluator(
						rule,
						GetDtdAllowedDetector(rule),
						() => MakeXxePropagatorRule(rule),
						new DefaultRuleTriggerEvaluator(rule, _agentContext.Assess));
				}
			} 
			else if (rule.Name == "untrusted-deserialization")
			{
				// The untrusted-deserialization evaluator receives these six validators in list
				// order, wrapped around the default evaluator.
				var typeDeterminers = new List<IUntrustedDeserializationValidator>
				{
					new FormatterValidator(),
					new JsonNetSerializerValidator(_dataStructureFactory),
					new ObjectStateFormatterValidator(),
					new LosFormatterValidator(),
					new DataContractSerializerValidator(_agentContext.Assess),
					new JavaScriptSerializerValidator(_dataStructureFactory)
				};

				triggerEvaluator = new UntrustedDeserializationTriggerEvaluator(
					new DefaultRuleTriggerEvaluator(rule, _agentContext.Assess),
					typeDeterminers);
			}
			else
			{
				triggerEvaluator = new DefaultRuleTriggerEvaluator(rule, _agentContext.Assess);
			}

			// Every rule, whatever its name, gets the same event creator type.
			ITriggerEventCreator eventCreator = new DefaultTriggerEventCreator(
				rule,
				_agentContext.Assess,
				_snapshotCreator);

			return new ComposableTriggerAction(
				rule,
				triggerPreEvaluation,
				triggerEvaluator,
				eventCreator,
				_sensorInitState,
				_sensorPlugins,
				_agentContext,
				_vulnerabilityReporter,
				_exclusionManager,
				_config,
				_loggingExtensions,
				_stackTraceCache);
		}

		/// <summary>
		/// Tests run in order and the first match wins; null is returned when none matches. For
		/// example, a method taking (System.IO.Stream, System.Xml.XmlReaderSettings) matches only
		/// the parameter scan, which points at argument 1.
		/// </summary>
		private IDtdAllowedDetector GetDtdAllowedDetector(TriggerRule rule)
		{
			IDtdAllowedDetector dtdDetector = null;

			if (rule.MethodSignature == "void System.Xml.Xsl.XslCompiledTransform.Transform(System.Xml.XmlReader,System.Xml.Xsl.XsltArgumentList,System.IO.TextWriter)" ||
				rule.MethodSignature == "void System.Xml.XPath.XPathDocument..ctor(System.Xml.XmlReader)")
			{
				// Both of these APIs take the reader as argument 0, so the detector reads it from
				// there.
				dtdDetector = new XmlReaderWithResolverDtdDetector(new DataPointer("dtd", DataPointerType.ARGUMENT, 0), _sensorInitState);
			}
			else if (rule.MethodSignature == "void System.Xml.XPath.XPathDocument..ctor(System.IO.Stream)" ||
					 rule.MethodSignature == "void System.Xml.XPath.XPathDocument..ctor(System.IO.TextReader)")
			{
                dtdDetector = new VersionOnlyDtdDetector(_sensorInitState);
			}
			else if (rule.SigInfo.ClassType == "System.Xml.XmlReaderSettings")
			{
				// For members of XmlReaderSettings itself, the settings object is the instance the
				// call runs on.
				dtdDetector = new XmlReaderSettingDtdDetectorDefault(new DataPointer("dtd", DataPointerType.THIS));
			}
			else if (rule.SigInfo.ClassType == "System.Xml.XmlDocument")
			{
				dtdDetector = new XmlDocDtdDetector(_sensorInitState);
            }
            else if (rule.SigInfo.ParameterTypes != null)
			{
				// The break makes the first XmlReaderSettings parameter win when there are
				// several.
				for (var i = 0; i < rule.SigInfo.ParameterTypes.Length; i++)
				{
					if (rule.SigInfo.ParameterTypes[i] == "System.Xml.XmlReaderSettings")
					{
						dtdDetector = new XmlReaderSettingDtdDetectorDefault(new DataPointer("dtd", DataPointerType.ARGUMENT, i));
						break;
					}
				}
			}

			return dtdDetector;
		}

		/// <summary>
		/// Builds a synthetic propagator rule from the trigger's common details. It flows taint
		/// from argument 0 to the return value with POINTER_CHANGE and INSERT, and is then built by
		/// the shared propagator factory.
		/// </summary>
		private IDataFlowAction MakeXxePropagatorRule(TriggerRule rule)
		{
			var propagatorRule = new PropagatorRule(
				rule.GetCommonRuleDetails(),
				new[]{new DataPointer("source", DataPointerType.ARGUMENT, 0)},
				new DataPointer("target", DataPointerType.RETURN),
				TagCommand.POINTER_CHANGE,
				OperationType.INSERT);

			var propagatorAction = _propagatorActionFactory.Create(propagatorRule);

			Logging.LogVerbose(() => $"MakeXxePropagatorRule - {rule.MethodSignature}. Action: {propagatorAction},  {Environment.StackTrace}.");
			return propagatorAction;
		}
	}
}
