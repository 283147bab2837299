/*
 * Turns a deserialized model object into taint sources, one per string or char array found inside
 * it. Execute returns at once when assess is off or the context inserter declines. Otherwise it
 * asks TypeReflection to walk the object recursively and builds an event for each string or
 * char-array input. Events with an object-graph path get deserialization properties, and each
 * event is registered with the inserter. After the walk, GET requests have their BODY-typed events
 * relabelled as query-string sources. The config subscription made in the constructor is removed
 * in Dispose.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Instrumentation;
using DalteNo.Configurations;
using LanlaTra.Model.Trace;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Shared.BodyParsing;
using NLog;
using DalteNo.Logs;

namespace LanlaTra.Product.Assess.Dataflow.Source.Creation.Strategies
{
	public class DeserializerSourceStrategy : ISourceStrategy, IDisposable
	{
		private readonly IConfiguration _config;
		private readonly IThreadDataContainer _threadDataContainer;
		private readonly SourceEventBuilder _eventBuilder;
		private readonly IAssessContextInserter _assessContextInserter;
		/// <summary>
		/// Not readonly because OnConfigChanged rewrites it whenever "assess.enable" changes after
		/// construction.
		/// </summary>
		private bool _isAssessEnabled;
		private static readonly ILogger Logger = NLogManager.CreateLogger("DeserializerSourceStrategy");
		private readonly TypeReflection _typeReflection;

		public DeserializerSourceStrategy(
			IThreadDataContainer threadDataContainer,
			IConfiguration config, 
			SourceEventBuilder eventBuilder,
			IAssessContextInserter assessContextInserter,
			IPropAndFieldInfoCache propAndFieldInfoCache)
		{
			_threadDataContainer = threadDataContainer;
			_config = config;
			_eventBuilder = eventBuilder;
			_assessContextInserter = assessContextInserter;
			_isAssessEnabled = config.GetBoolValue("assess.enable");
			// This handler keeps the strategy alive through the config object, so Dispose must run
			// to detach it.
			_config.ConfigChanged += OnConfigChanged;
			_typeReflection = new TypeReflection(propAndFieldInfoCache, _config, true);
		}


		private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
		{
			if (e.ChangedValueKeys.Contains("assess.enable"))
			{
				_isAssessEnabled = _config.GetBoolValue("assess.enable");
			}
		}

		public void Execute(SourceRule rule, ref DataflowContext context, object target)
		{
			Logger.Trace(() => $"Model Object Type:{target.GetType().FullName} for method:{rule.MethodSignature}. (Rule.Target:{rule.Target})");

			// Both checks come before the reflection walk, so a disabled or declined request pays
			// only for the trace log.
			if (!_isAssessEnabled || !_assessContextInserter.ShouldCreateSourceEvent())
			{
				return;
			}

			// forceRecursiveFind makes the walk descend into nested members, so a property several
			// levels deep still yields an input with its own ObjectGraphPath.
			var results = _typeReflection.ProcessModelObject(target, forceRecursiveFind:true);
			var sourceEvents = new List<AssessEvent>();
			int i = 0;
			while (i < results.Count)
			{
				var input = results[i];
				AssessEvent sensorEvent = null;
				var bodyParsingInputType = input.InputType;
				// Only String and CharArray inputs become events; any other input type is logged
				// at debug level and skipped.
				switch (bodyParsingInputType)
				{
					case BodyParsingInputType.String:
						sensorEvent = AddSourceForString(rule, ref context, input.Value);
						break;

					case BodyParsingInputType.CharArray:
						sensorEvent = AddSourceForCharArray(rule, ref context, input.CharArray);
						break;

					default:
						Logger.Debug(()=> $"Unhandled body parsing input Type:{input.InputType}");
						break;
				}

				// A null event means the builder declined the input, so it gets no deserialization
				// properties and is not adjusted later.
				if (sensorEvent != null)
				{
					AddDeserializationProperties(input, sensorEvent);
					sourceEvents.Add(sensorEvent);
				}

				i++;
			}
			Logger.Trace(()=> $"Finished processing Model Object for Type:{target.GetType().FullName} with {results.Count} inputs found and created {sourceEvents.Count} source events.");
			// Runs last, because it rewrites events that are already registered with the inserter.
			AdjustSourcesForGetRequests(sourceEvents);
		}

		private AssessEvent AddSourceForCharArray(SourceRule rule, ref DataflowContext context, char[] charArray)
		{
			// The char array itself, not a copy, is registered as the tainted object, so later
			// tracking follows that array instance.
			var sensorEvent = _eventBuilder.BuildForCharArrayTarget(rule, charArray, ref context);
			if (sensorEvent == null)
			{
				return null;
			}
			_assessContextInserter.AddSource(charArray, sensorEvent);
			return sensorEvent;
		}

		/// <summary>
		/// Public, unlike the char-array variant. It clears NeedsHashCodeAppended on whichever
		/// pointer the rule targets: return value, this-object, or the argument at
		/// Target.ParameterIndex. Other target types leave the event unchanged.
		/// </summary>
		public AssessEvent AddSourceForString(SourceRule rule, ref DataflowContext context, string val)
		{
			var sensorEvent = _eventBuilder.BuildForStringTarget(rule, val, ref context);

			if (sensorEvent != null)
			{
				switch (rule.Target.Type)
				{
					case DataPointerType.Return:
						sensorEvent.ReturnField.NeedsHashCodeAppended = false;
						break;
					case DataPointerType.ThisObject:
						sensorEvent.ThisObject.NeedsHashCodeAppended = false;
						break;
					case DataPointerType.Parameter:
						sensorEvent.Args[rule.Target.ParameterIndex].NeedsHashCodeAppended = false;
						break;
					default:
						break;
				}

				_assessContextInserter.AddSource(val, sensorEvent);
			}

			return sensorEvent;
		}

		private static void AddDeserializationProperties(BodyParsingInput input, AssessEvent sensorEvent)
		{
			// Inputs without a graph path get no deserialization properties but keep their event.
			if (!string.IsNullOrEmpty(input.ObjectGraphPath))
			{
				sensorEvent.AddOperationProperty("deserialization");
				sensorEvent.EventProperties["deserializedObject"] = input.OriginalObject;
				sensorEvent.EventProperties["objectGraphPath"] = input.ObjectGraphPath;
				sensorEvent.EventProperties["deserializationSource"] = "request body";
			}
		}

		private void AdjustSourcesForGetRequests(List<AssessEvent> sourceEvents)
		{
			// Normalize deserialization inputs from query strings to QUERYSTRING type.
			var request = _threadDataContainer.ThreadData.Request;
			// A missing request gives a null Method, which is not "GET", so the method returns and
			// the events stay as they are.
			if (request?.Method != "GET")
			{
				return;
			}

			int i = 0;
			while (i < sourceEvents.Count)
			{
				var current = sourceEvents[i];
				// because of how source events are created on deserialization, the input source type will be BODY here
				if (current.InputOriginSourceType == DalteNo.TeamServerMessages.Finding.Event.InputOriginSourceType.BODY)
				{
					current.InputOriginSourceType = DalteNo.TeamServerMessages.Finding.Event.InputOriginSourceType.QUERYSTRING;
					// The name is cleared because a body-derived name does not describe a
					// query-string parameter.
					current.InputOriginSourceName = null;
				}
				i++;
			}
		}

		public void Dispose()
		{
			_config.ConfigChanged -= OnConfigChanged;
			_typeReflection?.Dispose();
		}
	}
}
