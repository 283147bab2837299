/*
 * Records source events in the current thread's assess context. Each tracked object gets a new
 * trace and raises a per-context count, and input origin names are gathered per origin type.
 * ShouldCreateSourceEvent checks that count against a configured cap.
 */
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;
using System.Collections.Generic;

namespace LanlaTra.Product.Assess.Dataflow.Source.Creation
{
	public class AssessContextInserter : IAssessContextInserter
	{
		private readonly IThreadDataContainer _threadDataContainer;
		/// <summary>
		/// Zero or a negative value disables the cap.
		/// </summary>
		private readonly int _maxSourceEventCount;

		public AssessContextInserter(IThreadDataContainer threadDataContainer, IConfiguration config)
		{
			_threadDataContainer = threadDataContainer;
			_maxSourceEventCount = config.GetIntValue("assess.max_context_source_events");
		}

		public void AddSource(object source, AssessEvent sourceEvent)
		{
			var assessContext = _threadDataContainer.ThreadData.AssessContext;

			if (assessContext is not null)
			{
				assessContext.TraceMap.Add(source, new AssessTrace(sourceEvent));
				assessContext.IncrementSourceEventCount();
			}

			var sourceNamesDictionary = _threadDataContainer.ThreadData.AssessContext?.InputSources;
			// Complete sources are not added to the name lists. Names are kept once per origin
			// type and matched ignoring case, so "Id" is skipped when "id" is already there.
			if (sourceNamesDictionary is not null && !AssessEventUtil.IsCompleteSource(sourceEvent))
			{
				var inputNamesList = sourceNamesDictionary.GetOrAdd(sourceEvent.InputOriginSourceType, (type) => new List<string>());
				if (inputNamesList is not null)
				{
					lock (inputNamesList)
					{
						if (!DoesNameListContainSourceName(inputNamesList, sourceEvent.InputOriginSourceName))
						{
							inputNamesList.Add(sourceEvent.InputOriginSourceName);
						}
					}
				}
			}
		}

		private bool DoesNameListContainSourceName(List<string> names, string sourceEventInputOriginSourceName)
		{
			for (int i = 0; i < names.Count; i++)
			{
				if (0 == string.Compare(sourceEventInputOriginSourceName, names[i], System.StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}

			return false;
		}

		public bool ShouldCreateSourceEvent()
		{
			if (_maxSourceEventCount <= 0)
			{
				return true;
			}

			var assessContext = _threadDataContainer.ThreadData.AssessContext;
			var currentSourceCount = assessContext?.SourceEventCount;

			// With no context the count is null and the lifted comparison yields false, so no
			// event is created. For example, a cap of 3 allows counts 0 to 2.
			var shouldCreateEvent = currentSourceCount < _maxSourceEventCount;
			return shouldCreateEvent;
		}
	}
}
