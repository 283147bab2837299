/*
 * Defines the rule types held in an agent policy. The abstract Rule keeps a name, a rule type and
 * one CommonRuleDetails, and most of its properties read through to that details object.
 * DataFlowRule adds an event type, source and target data pointers and a tag command, derives a
 * short description label and flags from them, and can test the declared types at those positions
 * through SigInfo. CallbackMethodRule is a propagation data-flow rule that is read from and
 * written back to a method XML element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DalteNo.Policy.Dataflow;
using DalteNo.Model;

namespace DalteNo.Policy {
	/// <summary>
	/// Enabled both reads and writes RuleDetails, so rules built from the same CommonRuleDetails
	/// instance through the third constructor share enabled state.
	/// </summary>
	public abstract class Rule {
		protected CommonRuleDetails RuleDetails { get; }
		public RuleType RuleType { get; }
		public string Name { get; }
		public int ActionId => RuleDetails.ActionId;
		public string MethodSignature => RuleDetails.MethodSignature;
		public bool CopyReturn => RuleDetails.CopyReturn;
		public bool EnterOnly => RuleDetails.EnterOnly;
		public bool IsScoped => RuleDetails.IsScoped;
		public bool Inherit => RuleDetails.Inherit;
		public IEnumerable<MethodSignatureInfo> InheritBlacklist => RuleDetails.InheritBlacklist;
		public MethodSignatureInfo SigInfo => RuleDetails.SigInfo;

		public bool Enabled {
			get { return RuleDetails.Enabled; }
			set => RuleDetails.Enabled = value;
		}

		/// <summary>
		/// Fixes enabled to true, enterOnly to false and isScoped to true; inherit is left to
		/// CommonRuleDetails' own default.
		/// </summary>
		protected Rule(string name, string sig, RuleType ruleType, int actionId) {
			Name = name;
			RuleType = ruleType;
			RuleDetails = new CommonRuleDetails(sig: sig, actionId: actionId, enabled: true, enterOnly: false, isScoped: true);
		}

		/// <summary>
		/// actionId defaults to -1 when the caller omits it.
		/// </summary>
		protected Rule(string name, string sig, RuleType ruleType, bool enterOnly, bool isScoped, bool inherit = false, int actionId = -1) {
			Name = name;
			RuleType = ruleType;
			RuleDetails = new CommonRuleDetails(sig: sig, actionId: actionId, enabled: true, enterOnly: enterOnly, isScoped: isScoped, inherit: inherit);
		}

		protected Rule(string name, RuleType ruleType, CommonRuleDetails ruleDetails) {
			Name = name;
			RuleType = ruleType;
			RuleDetails = ruleDetails;
		}

		/// <summary>
		/// Returns the held instance itself, so changes made through it affect this rule.
		/// </summary>
		public CommonRuleDetails GetCommonRuleDetails() {
			return RuleDetails;
		}
		/// <summary>
		/// Only RuleDetails supplies content here; unlike CallbackMethodRule.ToXElement, no name
		/// attribute is added.
		/// </summary>
		public XElement GetCommonInstrumentationXml() {
			XElement info = new XElement("method");

			RuleDetails.AddXAttributes(info);
			RuleDetails.AddXElements(info);

			return info;
		}
	}

	public class DataFlowRule : Rule, IAssessRuleInfo {
		public string AssessEventTypeDescription { get; private set; }
		public SensorEventType AssessEventType { get; private set; }
		public DataPointer[] Sources { get; private set; }
		public DataPointer Target { get; private set; }
		public TagCommand Command { get; private set; }
		public OperationType Operation { get; private set; }
		public bool HasReturnTarget { get; private set; }
		public bool HasThisObjectSourceOrTarget { get; private set; }

		public string AssessSourceDescription => DataPointer.GetSourcesAsString(Sources);

		public string AssessTargetDescription => Target.ToString();

		/// <summary>
		/// The description is computed from the arguments before the properties are assigned, since
		/// GetRuleType is static and reads no instance state.
		/// </summary>
		public DataFlowRule(string name, CommonRuleDetails ruleDetails, SensorEventType eventType, DataPointer[] sources, DataPointer target, TagCommand command, OperationType operation = OperationType.None) : base(name, RuleType.Assessment, ruleDetails) {
			AssessEventTypeDescription = GetRuleType(eventType, sources, target);
			AssessEventType = eventType;
			Sources = sources;
			Target = target;
			Command = command;
			Operation = operation;

			// HasReturnTarget stays false when Target is null; HasThisObjectSourceOrTarget becomes
			// true if the target or any source points at the instance.
			if (Target != null) {
				if (Target.Type == DataPointerType.ThisObject) {
					HasThisObjectSourceOrTarget = true;
				}

				HasReturnTarget = Target.Type == DataPointerType.Return;
			}

			if (Sources != null) {
				foreach (DataPointer source in Sources) {
					if (source.Type == DataPointerType.ThisObject) {
						HasThisObjectSourceOrTarget = true;
					}
				}
			}
		}

		private static string GetRuleType(SensorEventType eventType, DataPointer[] sources, DataPointer target) {
			switch (eventType) {
				case SensorEventType.TAG:
					return "TAG";
				case SensorEventType.METHOD:
					return "TRIGGER";
				case SensorEventType.PROPAGATION:
					return GetPropagatorType(sources, target);
				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// Label is a source letter, "2", then a target letter; e.g. one ThisObject source and a
		/// Return target give "O2R", all-parameter sources into a parameter give "P2P". A target of
		/// any other type leaves the label ending in "2", and an empty sources array yields "P"
		/// because All is true on an empty sequence.
		/// </summary>
		private static string GetPropagatorType(DataPointer[] sources, DataPointer target) {
			if (sources != null && target != null) {
				string propagatorType = "";

				// ThisObject counts as "O" only when it is the sole source; mixed with parameters
				// it falls through to "A".
				if (sources.Length == 1 && sources[0].Type == DataPointerType.ThisObject) {
					propagatorType += "O";
				} else if (sources.All(s => s.Type == DataPointerType.Parameter)) {
					propagatorType += "P";
				} else {
					propagatorType += "A";
				}

				propagatorType += "2";
				if (target.Type == DataPointerType.Return) {
					propagatorType += "R";
				}
				else if (target.Type == DataPointerType.ThisObject) {
					propagatorType += "O";
				}
				else if (target.Type == DataPointerType.Parameter) {
					propagatorType += "P";
				}

				return propagatorType;
			}

			return string.Empty;
		}

		/// <summary>
		/// Compares with exact string equality against the declared type at the target's position;
		/// for parameters Target.ParameterIndex indexes SigInfo.ParameterTypes.
		/// </summary>
		public bool IsTargetOfType(string targetType) {
			if (Target == null) {
				return false;
			}

			if (Target.Type == DataPointerType.Return && SigInfo.ReturnType == targetType) {
				return true;
			}

			if (Target.Type == DataPointerType.ThisObject && SigInfo.ClassType == targetType) {
				return true;
			}

			if (Target.Type == DataPointerType.Parameter && SigInfo.ParameterTypes[Target.ParameterIndex] == targetType) {
				return true;
			}

			return false;
		}

		/// <summary>
		/// Sources is read without a null check, so this needs a rule that has sources; Return and
		/// other pointer types are skipped.
		/// </summary>
		public bool HasSourceOfType(string sourceType) {
			for (int i = 0; i < Sources.Length; i++) {
				DataPointer source = Sources[i];

				switch (source.Type) {
					case DataPointerType.ThisObject:
						if (SigInfo.ClassType == sourceType) {
							return true;
						}
						break;
					case DataPointerType.Parameter:
						if (SigInfo.ParameterTypes[source.ParameterIndex] == sourceType) {
							return true;
						}
						break;
					default:
						break;
				}
			}

			return false;
		}
	}

	/// <summary>
	/// Always built as a PROPAGATION rule with TagCommand.NONE, so its description is a propagator
	/// label such as "P2R".
	/// </summary>
	public class CallbackMethodRule : DataFlowRule {
		public CallbackMethodRule(string name, CommonRuleDetails ruleDetails, DataPointer target, DataPointer[] sources) : base(name, ruleDetails, SensorEventType.PROPAGATION, sources, target, TagCommand.NONE) { }

		internal static CallbackMethodRule CreateFromXml(System.Xml.XmlNode callbackMethodNode) {
			CommonRuleDetails commonDetails = CommonRuleDetails.CreateFromXml(callbackMethodNode);
			// Falls back to the method signature when the node has no name attribute.
			string name = callbackMethodNode.Attributes?["name"]?.Value ?? commonDetails.MethodSignature;
			DataPointer target = DataPointer.CreateTarget(Utilities.XmlUtils.GetAttributeValue(callbackMethodNode, "target"));
			DataPointer[] sources = DataPointer.CreateSourceList(Utilities.XmlUtils.GetAttributeValue(callbackMethodNode, "source"));
			return new CallbackMethodRule(name, commonDetails, target, sources);
		}

		/// <summary>
		/// A null target or sources leaves out that attribute, because LINQ to XML ignores null
		/// content.
		/// </summary>
		internal XElement ToXElement() {
			var callbackMethodXmlNode = new XElement("method",
			                                         new XAttribute("name", Name),
			                                         Target?.ToXAttribute(),
			                                         Sources != null ? new XAttribute("source", DataPointer.GetSourcesAsString(Sources)) : null);
			RuleDetails.AddXAttributes(callbackMethodXmlNode);
			RuleDetails.AddXElements(callbackMethodXmlNode);
			return callbackMethodXmlNode;
		}
	}
}
