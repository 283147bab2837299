using System;
using System.Collections.Generic;
using LanlaTra.Protect.VirtualPatches;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Protect.Rules
{
    /// <summary>
    /// A request-specific object that is used to hold  information pertinent to a particular rule and
    /// that can be passed throughout a request-processing cycle.
    /// It is common for there to be many rules, many signatures that a rule might run and many
    /// inputs for each signature; since we process inputs iteratively, we need a place that
    /// we can use to store progress and some routine on temporarily stored data.
    /// </summary>
    public class ProtectContext
    {
        /// <summary>
        /// This property is set to true when we have already recorded a ConnectionAttempt
        /// from a BlockAtEntry attack or virtual patch attack, before the rest of
        /// the request has been processed. If this has been set to true by one of those protections,
        /// other protections running later in the request will see that it is set and ignore
        /// attacks that match their patterns. This is to minimize redundant connectionAttempts.
        /// It is set back to false at the start of the request.
        /// </summary>
        public bool BlockAtEntryAlreadyRecorded { get; set; }

        /// <summary>
        /// In the current security model where the server can block,
        /// we need have an exception thrown even if we're in processing callbacks or completely outside of HTTP. This
        /// is a very sensitive issue, because not all runtimes allow PThreadAbortExceptions to
        /// be thrown out of finally blocks, etc, you may end up crashing the runtime. This should
        /// only be set by virtual patches, when the entire application wants the exception to be put into
        /// place. Other places will simply ignore this field and pass no exception. If more code ends up
        /// wanting this functionality, I suggest we moved it to where it could be executed on request context
        /// restore (which would restore the abort exception) instead of having this flag.
        /// </summary>
        public Exception PendingBlockException = null;
        /// <summary>
        /// A buffer that stores Inputs
        /// </summary>
        private Dictionary<string, List<UserInputDTM>> _inputs = new Dictionary<string, List<UserInputDTM>>();
        /// <summary>
        /// The remote ip address of the user causing an attack.
        /// This is currently only a populated (and used) when dealing with virtual patches that
        /// are scanning incoming requests.
        /// </summary>
        public string RemoteIp { get; internal set; }

        /// <summary>
        /// the name of the sensor such as Apache, Netty, ect
        /// </summary>
        public string LogSource { get; internal set; }

        /// <summary>
        /// The value for the X-Forwarded-For header, if present.
        /// </summary>
        public string XForwardedForIp { get; internal set; }

        /// <summary>
        /// Whether the remote ip address is a whitelisted one
        /// configured in the whitelist.txt file or the X-Forwarded-For header.
        /// This is currently only a populated (and used) when dealing with virtual patches that
        /// are scanning incoming requests.
        /// </summary>
        public bool IsWhitelisted { get; internal set; }

        /// <summary>
        /// All of the virtual patches that still have conditions not met.
        /// This is a dictionary because deleting from a list in java requires copying the entire list.
        /// </summary>
        private Dictionary<string, ConditionMatchingProgress> _virtualPatchProgress;

        /// <summary>
        /// With this constructor RemoteIp, XForwardedForIp and LogSource stay null.
        /// </summary>
        public ProtectContext()
        {
            // adding a constructor to be an implicit override for the compiler
        }

        public ProtectContext(string remoteIp, string forwardedIp, string logSource)
        {
            RemoteIp = remoteIp;
            XForwardedForIp = forwardedIp;
            LogSource = logSource;
        }

        /// <summary>
        /// Takes the array of virtual patches given by the TeamServer and sees if we're interested in holding
        /// on to any progress 
        /// </summary>
        /// <param name="virtualPatches"></param>
        public void EnsureVirtualPatchProgress(IList<VirtualPatch> virtualPatches)
        {
            // Once set, the progress is never rebuilt for this context, so a forwarded request
            // keeps its partial progress.
            if (_virtualPatchProgress != null)
            {
                // This request has already been processed. (This can happen
                // if an application uses a server-side forward call and the same context
                // is used for a request
                return;
            }
            // With no patches _virtualPatchProgress stays null, and GetProgressForVirtualPatch
            // then returns null.
            if (virtualPatches == null || virtualPatches.Count == 0)
            {
                return;
            }

            // This is always called before any virtual patch scanning, so we can guarantee this is not a previously
            // used dictionary. We initialize this a new dictionary for each request.
            _virtualPatchProgress = new Dictionary<string, ConditionMatchingProgress>();
            for (int i=0; i<virtualPatches.Count; i++)
            {
                VirtualPatch patch = virtualPatches[i];
                // If virtual patches have no conditions, or no conditions that we check (no input analysis conditions),
                // we throw it away because we won't even remember any progress across different inputs being checked.
                ConditionMatchingProgress progress = new ConditionMatchingProgress(patch);
                if (progress.HasMoreConditions)
                {
                    // Add throws on a duplicate patch name, so patch names must be unique within
                    // the list.
                    _virtualPatchProgress.Add(
                    patch.Name, progress);
                }
            }
        }

        /// <summary>
        /// Say we fully matched a patch, and it's time to take the action. If that action turns out to be only
        /// BlockAtEntry, then we keep checking the other patches, so we remove this one from the list of progresses.
        /// </summary>
        public void RemoveVirtualPatchProgress(String patchName)
        {
            // This throws NullReferenceException if EnsureVirtualPatchProgress did not create the
            // dictionary.
            _virtualPatchProgress.Remove(patchName);
        }

        /// <summary>
        /// Warning: This returns null if we have no progress for the virtual patch
        /// </summary>
        /// <param name="patchName"></param>
        /// <returns></returns>
        public ConditionMatchingProgress GetProgressForVirtualPatch(String patchName)
        {
            if (_virtualPatchProgress == null || _virtualPatchProgress.Count == 0)
            {
                return null;
            }

            if (_virtualPatchProgress.TryGetValue(patchName, out ConditionMatchingProgress res))
            {
                return res;
            }
            return null;
        }

        /// <summary>
        /// Get the list of inputs applicable to a particular rule
        /// </summary>
        /// <param name="ruleId">the string id of the rule that evaluated the inputs</param>
        /// <returns></returns>
        public List<UserInputDTM> GetInputs(string ruleId)
        {
            // The lookup creates and stores an empty list for an unknown rule, so the caller's
            // additions persist.
            if (!_inputs.TryGetValue(ruleId, out List<UserInputDTM> inputs))
            {
                inputs = new List<UserInputDTM>();
                _inputs.Add(ruleId, inputs);
            }
            return inputs;
        }

        /// <summary>
        /// This Clear method might be harmful; not sure it's too important to have for the Telrario Protect use case
        /// but this copies the API from the InputAnalyzer objects.
        /// </summary>
        public void Clear()
        {
            _inputs.Clear();
        }

        /// <summary>
        /// Associates the found unsafe input with the rule that found it
        /// </summary>
        /// <param name="ruleId">The id of rhe rule</param>
        /// <param name="input">The unsafe input</param>
        /// <param name="filters">A list of matched signatures from the filters of a rule</param>
        public void SaveInput(String ruleId, UserInputDTM input, ICollection<string> filters)
        {
            // This mutates the caller's input. Filters is copied, so later changes to filters do
            // not affect the stored list.
            input.Applicable = true;
            input.Filters = new List<string>(filters);
            // The same input object may be stored under several rules, and duplicates are not
            // removed.
            if (!_inputs.ContainsKey(ruleId))
            {
                _inputs.Add(ruleId, new List<UserInputDTM>());
            }
            _inputs[ruleId].Add(input);
        }
    }
}
