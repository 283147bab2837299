/*
 * Tracks assemblies reported by the profiler in a concurrent map keyed by assembly id, and turns
 * their class usage into library records and usage observations. Each update adds the assembly
 * once, if a definition can be built from it, and then records its used classes. Marking an app
 * update as sent flags the items that update covered. Observations come only from items flagged as
 * sent whose usage changed after the given date and that have at least one used class name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppUpdate;
using LanlaTra.Startup.Platform;

namespace LanlaTra.Product.SCA
{
	/// <inheritdoc />
	public class AssemblyTracker : IAssemblyTracker
	{
		/// <inheritdoc />
		public DateTime LastFoundAssemblyTime { get; set; } = DateTime.MinValue;

		/// <inheritdoc />
		public DateTime TimeLastAppUpdateSent { get; private set; } = DateTime.MinValue;

		private readonly string _appPhysicalPath;
		private readonly ConcurrentDictionary<ulong, AssemblyTrackerItem> _itemsByAssemblyId = new ConcurrentDictionary<ulong, AssemblyTrackerItem>();

		public AssemblyTracker(ISensorsEnvironment sensorsEnvironment)
		{
			_appPhysicalPath = sensorsEnvironment.AppInfo.PhysicalPath;
		}

		/// <inheritdoc />
		public void OnAssemblyUpdate(AssemblyUpdateAssembly assemblyUpdate)
		{
			// Only the first update for an id builds a definition. If none can be built,
			// TryGetValue below finds nothing and that update's used classes are dropped.
			if (!_itemsByAssemblyId.ContainsKey(assemblyUpdate.Id))
			{
				AddAssembly(assemblyUpdate);
			}

			if (_itemsByAssemblyId.TryGetValue(assemblyUpdate.Id, out AssemblyTrackerItem item))
			{
				item.SetUsedClasses(assemblyUpdate);
			}
		}

		private void AddAssembly(AssemblyUpdateAssembly assemblyUpdate)
		{
			AssemblyDefinition assemblyDefinition = AssemblyDefinition.CreateFromProfilerAssemblyInfo(
				assemblyUpdate, _appPhysicalPath);

			if (assemblyDefinition != null)
			{
				AssemblyTrackerItem newItem = new AssemblyTrackerItem(assemblyUpdate.Id, assemblyDefinition);
				// TryAdd returns false if the id was inserted after the ContainsKey check. The
				// existing item is then kept and LastFoundAssemblyTime is not moved.
				bool itemWasAdded = _itemsByAssemblyId.TryAdd(assemblyUpdate.Id, newItem);

				if (itemWasAdded)
				{
					// The report job compares this time with its last send time to decide whether
					// a new assembly should trigger a report.
					LastFoundAssemblyTime = DateTime.Now;
				}
			}
		}

		/// <inheritdoc />
		public void MarkAppUpdateSent(DateTime appUpdatedGeneratedOn)
		{
			foreach (var item in _itemsByAssemblyId)
			{
				item.Value.MarkAppUpdateSent(appUpdatedGeneratedOn);
			}

			TimeLastAppUpdateSent = DateTime.Now;
		}

		/// <inheritdoc />
		public List<LibraryDTM> GetAppUpdateRecords()
		{
			var records = new List<LibraryDTM>();

			foreach (var item in _itemsByAssemblyId.Values)
			{
				records.Add(item.AppUpdateLibraryRecord);
			}

			return records;
		}

		/// <inheritdoc />
		public List<LibraryUsageObservationDTM> GetLibraryUsageObservations(DateTime fromDate)
		{
			var observations = new List<LibraryUsageObservationDTM>();

			foreach (var item in _itemsByAssemblyId.Values)
			{
				if (!item.AppUpdateSent)
				{
					continue;
				}

				// Usage recorded at exactly fromDate is treated as already reported.
				if (item.LastClassUsageObservationTime <= fromDate)
				{
					continue;
				}

				List<string> usedClassNames = item.AssemblyDefinition.GetUsedClassNames();

				if (usedClassNames.Count == 0)
				{
					continue;
				}

				// The library record's Hash identifies the library the class names belong to.
				observations.Add(new LibraryUsageObservationDTM
				{
					Id = item.AppUpdateLibraryRecord.Hash,
					Names = usedClassNames
				});
			}

			return observations;
		}
	}
}
