using DalteNo.TeamServerMessages;
using LanlaTra.Sensors.Rasp.VirtualPatches;
using System;
using System.Collections.Generic;

namespace LanlaTra.Plugins.Rasp.Rules
{
	/// <summary>
	/// Holds per-request RASP state: the request's IPs, saved attack inputs grouped by rule id, and
	/// virtual-patch matching progress.
	/// </summary>
	public class RaspContext
	{
		/// <summary>
		/// The inputs saved on the input analysis result, keyed by rule id.
		/// </summary>
		private Dictionary<string, List<UserInputDTM>> _inputs = new Dictionary<string, List<UserInputDTM>>();

		/// <summary>
		/// This is a map of each match result for Virtual Patch, keyed by patch name.
		/// Each object instance represents one Virtual Patch
		/// </summary>
		private Dictionary<string, ConditionMatchingProgress> _virtualPatchProgress;

		public RaspContext()
		{
		}

		public RaspContext(string remoteIp, string forwardedIp, string logSource)
		{
			this.RemoteIp = remoteIp;
			this.XForwardedForIp = forwardedIp;
			this.LogSource = logSource;
		}

		/// <summary>
		/// This is an exception that can be set in the beginning of the request
		/// and will be raised upon method entry
		/// </summary>
		public Exception PendingBlockException;

		public bool BlockAtEntryAlreadyRecorded { get; set; }

		/// <summary>
		/// The remote IP address making this request.
		/// </summary>
		public string RemoteIp
		{
			get;
			internal set;
		}

		/// <summary>
		/// The function by which this request came in, e.g. HttpHandler
		/// </summary>
		public string LogSource
		{
			get;
			internal set;
		}

		/// <summary>
		/// The x forwarded for IP address.
		/// </summary>
		public string XForwardedForIp
		{
			get;
			internal set;
		}

		/// <summary>
		/// Used to let rule implementations know if the remote address was
		/// whitelisted for all RASP attack checking.
		/// </summary>
		public bool IsWhitelisted
		{
			get;
			internal set;
		}

		/// <summary>
		/// Progress is created only once per context. Later calls are no-ops even if a different
		/// patch list is passed in.
		/// </summary>
		public void EnsureVirtualPatchProgress(IList<VirtualPatch> virtualPatches)
		{
			if (this._virtualPatchProgress != null)
			{
				return;
			}
			// With no patches the map stays null. GetProgressForVirtualPatch handles null, but
			// RemoveVirtualPatchProgress would then throw a NullReferenceException.
			if (virtualPatches == null || virtualPatches.Count == 0)
			{
				return;
			}
			this._virtualPatchProgress = new Dictionary<string, ConditionMatchingProgress>();
			foreach (VirtualPatch virtualPatch in virtualPatches)
			{
				ConditionMatchingProgress conditionMatchingProgress = new ConditionMatchingProgress(virtualPatch);
				// Patches with no conditions are never tracked, so lookups for them return null.
				if (conditionMatchingProgress.HasMoreConditions)
				{
					// Dictionary.Add throws if two patches share a Name.
					this._virtualPatchProgress.Add(virtualPatch.Name, conditionMatchingProgress);
				}
			}
		}

		/// <summary>
		/// This should be called upon timeout for a particular virtual patch
		/// </summary>
		/// <param name="patchName">The name of the virtual patch</param>
		public void RemoveVirtualPatchProgress(string patchName)
		{
			this._virtualPatchProgress.Remove(patchName);
		}

		/// <summary>
		/// Find the progress for a particular Virtual Patch. If
		/// no progress is tracked for it, null is returned. Even if the
		/// progress is broken, an object is still returned. This
		/// is just so we can keep track if a child already processed
		/// this rule, so it doesn't need to repeat the work.
		/// </summary>
		/// <param name="patchName">The name of the virtual patch</param>
		/// <returns>The progress for the patch, or null</returns>
		public ConditionMatchingProgress GetProgressForVirtualPatch(string patchName)
		{
			if (this._virtualPatchProgress == null || this._virtualPatchProgress.Count == 0)
			{
				return null;
			}
			ConditionMatchingProgress res;
			if (this._virtualPatchProgress.TryGetValue(patchName, out res))
			{
				return res;
			}
			return null;
		}

		/// <summary>
		/// Get a list of inputs that match a particular rule id.
		/// This is usually an attack on a certain module, so this
		/// is a mechanism for grabbing all matching attacks. It
		/// also ensures that if no inputs exist, an empty list is
		/// stored and returned for the rule.
		/// </summary>
		public List<UserInputDTM> GetInputs(string ruleId)
		{
			List<UserInputDTM> inputs;
			// A lookup for a rule with no inputs adds an empty list to the map. Later SaveInput
			// calls for that rule append to this same list.
			if (!this._inputs.TryGetValue(ruleId, out inputs))
			{
				inputs = new List<UserInputDTM>();
				this._inputs.Add(ruleId, inputs);
			}
			return inputs;
		}

		/// <summary>
		/// Clear all inputs
		/// </summary>
		public void Clear()
		{
			// Only the saved inputs are cleared. Virtual-patch progress, IPs and the pending
			// exception are kept.
			this._inputs.Clear();
		}

		/// <summary>
		/// Save an input as applicable for the given rule, along with
		/// the filters that matched it.
		/// </summary>
		internal void SaveInput(IInputAwareRaspRule rule, UserInputDTM input, ICollection<string> filters)
		{
			// The input object is changed in place. Filters is copied, so later changes to the
			// caller's collection do not affect it.
			input.Applicable = true;
			input.Filters = new List<string>(filters);
			if (!this._inputs.ContainsKey(rule.Id))
			{
				this._inputs.Add(rule.Id, new List<UserInputDTM>());
			}
			this._inputs[rule.Id].Add(input);
		}
	}
}
