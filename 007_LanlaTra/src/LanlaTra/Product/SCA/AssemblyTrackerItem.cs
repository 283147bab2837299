/*
 * Holds one tracked assembly: its definition, the LibraryDTM built from it, the time it was added
 * and the time its used classes last changed. Both times start from the same `now`, so a new
 * item's usage time equals its added time. AppUpdateSent is set only when an app update generated
 * at or after the item was added is marked as sent.
 */
using System;
using DalteNo.TeamServerMessages.AppUpdate;

namespace LanlaTra.Product.SCA
{
	/// <summary>
	/// Contains information about a tracked assembly
	/// </summary>
	public class AssemblyTrackerItem
	{
		public AssemblyTrackerItem(ulong assemblyId, AssemblyDefinition assemblyDefinition)
		{
			AssemblyId = assemblyId;

			DateTime now = DateTime.Now;

			AssemblyDefinition = assemblyDefinition;

			AppUpdateLibraryRecord = new LibraryDTM(assemblyDefinition);

			AddedTime = now;
			LastClassUsageObservationTime = now;

			AppUpdateSent = false;
		}

		public ulong AssemblyId { get; }

		/// <summary>
		/// Class information about the assembly including inheritance, interface implementations,
		/// and class usage stats
		/// </summary>
		public AssemblyDefinition AssemblyDefinition { get; }

		public LibraryDTM AppUpdateLibraryRecord { get; }

		private DateTime AddedTime { get; }

		public DateTime LastClassUsageObservationTime { get; private set; }

		public bool AppUpdateSent { get; set; }

		public void SetUsedClasses(AssemblyUpdateAssembly assemblyUpdate)
		{
			AssemblyDefinition.AddUsedClasses(assemblyUpdate.UsedClasses);
			LastClassUsageObservationTime = DateTime.Now;
		}

		public void MarkAppUpdateSent(DateTime appUpdatedGeneratedOn)
		{
			// An update generated before this item was added cannot have covered it, so the flag
			// stays false. For example, if the item was added at 10:00:05, an update generated at
			// 10:00:00 leaves it unsent, while one generated at 10:00:05 sets it.
			if (appUpdatedGeneratedOn >= AddedTime)
			{
				AppUpdateSent = true;
			}
		}
	}
}
