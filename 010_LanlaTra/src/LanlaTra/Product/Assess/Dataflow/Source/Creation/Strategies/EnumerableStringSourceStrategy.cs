/*
 * Registers each string in a string array or string sequence as a separate taint source built from
 * the same rule. Arrays go through an indexed loop, and other IEnumerable<string> targets go
 * through their enumerator. Any other target type is ignored.
 */
using System.Collections.Generic;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Instrumentation.Policy.Dataflow;

namespace LanlaTra.Product.Assess.Dataflow.Source.Creation.Strategies
{
	public class EnumerableStringSourceStrategy : ISourceStrategy
	{
		private readonly SourceEventBuilder _eventBuilder;
		private readonly IAssessContextInserter _assessContextInserter;

		public EnumerableStringSourceStrategy(SourceEventBuilder eventBuilder, IAssessContextInserter assessContextInserter)
		{
			_eventBuilder = eventBuilder;
			_assessContextInserter = assessContextInserter;
		}

		public void Execute(SourceRule rule, ref DataflowContext context, object target)
		{
			// General data flow processing for:
			// string[] String Arrays
			// IEnumerable<Strings> (e.g. List<String>) 

			// Asp.Net Deserialization uses string[]
			if (target is string[] stringArray)
			{
				HandleStringArraySource(rule, ref context, stringArray);
				return;
			}

			// A string[] also matches IEnumerable<string>, so arrays return above and each element
			// is registered once.
			if (target is IEnumerable<string> stringList)
			{
				HandleIEnumerableStringSource(rule, ref context, stringList);
			}
		}
		

		/// <summary>
		/// A zero-length array returns early. Otherwise each element, including any null element,
		/// is passed to the builder.
		/// </summary>
		private void HandleStringArraySource(SourceRule rule, 
			ref DataflowContext context, 
			string[] stringArray)
		{
			var total = stringArray.Length;
			if (total == 0)
			{
				return;
			}

			for (var i = 0; i < stringArray.Length; i++)
			{
				var s = stringArray[i];
				AddSourceEvent(rule, 
					ref context, 
					s);
			}
		}

		private void HandleIEnumerableStringSource(SourceRule rule, 
			ref DataflowContext context, 
			IEnumerable<string> stringList)
		{
			// The using block disposes the enumerator even if building or adding an event throws
			// partway through the sequence.
			using (var enumerator = stringList.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					var s = enumerator.Current;

					AddSourceEvent(rule, 
						ref context,
						s);
				}
			}
		}

		/// <summary>
		/// Shared by both paths. It builds a string event and, when the call had exactly one
		/// argument, uses that argument's string form as the source name. With zero or several
		/// arguments the builder's name is kept. Example: a single argument "tags" gives every
		/// element's event the name "tags".
		/// </summary>
		private void AddSourceEvent(SourceRule rule, ref DataflowContext context, string s)
		{
			var sensorEvent = _eventBuilder.BuildForStringTarget(rule, s, ref context);
			if (sensorEvent == null)
			{
				return;
			}

			if (context.ParamArray != null && context.ParamArray.Length == 1)
			{
				sensorEvent.InputOriginSourceName = context.ParamArray[0]?.ToString();
			}

			_assessContextInserter.AddSource(s, sensorEvent);
		}
	}
}
