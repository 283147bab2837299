/*
 * Registers both halves of each string key/value pair as taint sources. Each pair with a non-empty
 * key yields a key event typed PARAMETER_KEY and a value event typed by the rule, and both are
 * named after the key.
 */
using System.Collections.Generic;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Instrumentation.Policy.Dataflow;
using Event = DalteNo.TeamServerMessages.Finding.Event;

namespace LanlaTra.Product.Assess.Dataflow.Source.Creation.Strategies
{
	public class KeyValuePairSourceStrategy : ISourceStrategy
	{
		private readonly SourceEventBuilder _eventBuilder;
		private readonly IAssessContextInserter _assessContextInserter;

		public KeyValuePairSourceStrategy(SourceEventBuilder eventBuilder, IAssessContextInserter assessContextInserter)
		{
			_eventBuilder = eventBuilder;
			_assessContextInserter = assessContextInserter;
		}

		public void Execute(SourceRule rule, ref DataflowContext context, object target)
		{
			if (target is IEnumerable<KeyValuePair<string, string>> list)
			{
				using (var enumerator = list.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						var curr = enumerator.Current;
						// Pairs with a null or empty key are skipped whole, so their values are
						// never registered either.
						if (!string.IsNullOrEmpty(curr.Key))
						{
							// For the pair ("id", "5"), this call gives "id" typed PARAMETER_KEY
							// and named "id". The next call gives "5" typed rule.SourceType, also
							// named "id".
							AddSourceForString(rule, ref context, Event.InputOriginSourceType.PARAMETER_KEY, curr.Key, curr.Key);
							AddSourceForString(rule, ref context, rule.SourceType, curr.Key, curr.Value);
						}
					}
				}
			}
		}

		private void AddSourceForString(
			SourceRule rule, 
			ref DataflowContext context, 
			Event.InputOriginSourceType inputType, 
			string inputName, 
			string val)
		{
			var sensorEvent = _eventBuilder.BuildForStringTarget(rule, 
				val, 
				ref context);
			if (sensorEvent == null)
			{
				return;
			}

			// The type and name set here replace whatever the builder assigned.
			sensorEvent.InputOriginSourceType = inputType;
			sensorEvent.InputOriginSourceName = inputName;
			// Same target-pointer handling as the deserializer strategy: the flag is cleared only
			// on the pointer the rule targets.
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

			_assessContextInserter.AddSource(
				val,
				sensorEvent);
		}
	}
}
