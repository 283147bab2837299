using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using LanlaTra.Protect;
using LanlaTra.Protect.VirtualPatches;

namespace LanlaTra.Protect.Rules
{
    /// <summary>
    /// The ProtectContext consolidates context specific information into a single object to allow better 
    /// extensibility for different types of access.  This allows us to:
    /// - Improve cross site scripting,
    /// - Allow rules to specify if the protect block happen in the request or in the response?
    /// </summary>
    public class ProtectContext
    {
        /// <summary> 
        /// The exception that will be thrown on this active ProtectContext. If this is non-null, the next rule
        /// which reaches ProcessRule will throw this exception.
        /// 
        /// This is useful in very particular cases because blocking doesn't always occur in the same place we want
        /// to block. 
        /// 
        /// For example, in ASP.net, RuleProcessor wants to block before the controller runs, but in ASP.netCore,
        /// the ActionFilterAttribute blocks - and runs before the controller. 
        /// 
        /// Therefore, to block with the right type of exception in ASP.net, we signal a "pending block", or an
        /// exception that will get thrown on the call stack the next time ProcessRule runs. 
        /// 
        /// This happens exactly once
        /// </summary>
        public System.Exception PendingBlockException;

        /// <summary>
        /// Some rules (like SQL injection) can be found at the very start or the very end of the destination
        /// code. For example, a reflected SQL injection rule is found AFTER the destination has already processed a
        /// transaction.  If the rule simply did a block at that point, the data would have already been destroyed.  Other
        /// rules (like CMD injection) are found at the exact start of the destination, and thus we could actually
        /// block right there. Set this if the Rule blocked at "entry".
        /// </summary>
        public bool BlockAtEntryAlreadyRecorded { get; set; } = false;

        /// <summary>
        /// These setters are internal, so outside the assembly the fields are effectively set only
        /// through the constructor.
        /// </summary>
        private string remoteIp;
        private string logSource;
        private string xForwardedForIp;
        private bool isWhitelisted = false;

        /// <summary>
        /// The IP address of the originator.
        /// </summary>
        public string RemoteIp
        {
            get
            {
                return remoteIp;
            }
            internal set
            {
                remoteIp = value;
            }
        }

        /// <summary>
        /// the source of log info...
        /// </summary>
        public string LogSource
        {
            get
            {
                return logSource;
            }
            internal set
            {
                logSource = value;
            }
        }

        public string XForwardedForIp
        {
            get
            {
                return xForwardedForIp;
            }
            internal set
            {
                xForwardedForIp = value;
            }
        }

        public bool IsWhitelisted
        {
            get
            {
                return isWhitelisted;
            }
            internal set
            {
                isWhitelisted = value;
            }
        }

        /// <summary>
        /// The map is keyed by rule id and created eagerly, so GetInputs and SaveInput never see it
        /// as null.
        /// </summary>
        private Dictionary<string, List<UserInputDTM>> inputsByRule = new Dictionary<string, List<UserInputDTM>>();

        /// <summary>
        /// This stays null until EnsureVirtualPatchProgress finds at least one patch with
        /// conditions.
        /// </summary>
        private Dictionary<string, ConditionMatchingProgress> patchProgressByName;

        public ProtectContext()
        {

        }

        /// <summary>
        /// Creates a context for the given request addresses and log source.
        /// </summary>
        /// <param name="remoteIp">WHO</param>
        /// <param name="forwardedIp">WHERE</param>
        /// <param name="logSource">FROM</param>
        public ProtectContext(string remoteIp, string forwardedIp, string logSource)
            : this()
        {
            RemoteIp = remoteIp;
            XForwardedForIp = forwardedIp;
            LogSource = logSource;
        }

        /// <summary>
        /// A ProtectContext lasts for a single request's lifetime, and will be passed to every rule processed. 
        /// Therefore, VP conditions effectively last for a single request.  For example, if a VP applies on the body,
        /// and we see the body in onRequestBody, we record that onBody condition matched in the ProtectContext.
        ///
        /// Then in onBodyRead, we can check the ProtectContext for onBody condition matching.  This allows us to compute
        /// the onBody condition one time during request processing, the first time we need to check it, then reuse that
        /// value throughout the rest of the request.
        ///
        /// Because of this, we need to cache the VPs as they are in effect at the beginning of the request. A typical
        /// workflow might look like this:
        ///
        /// 1. At the beginning of the request, onNormalRequestProcessingStart notification, call EnsureVirtualPatchProgress
        /// and pass in the set of VPs in effect. This just initializes the structures to analyze conditions for each VP.
        ///
        /// 2. For the body check, call GetProgressForVirtualPatch. If VirtualPatches cannot properly block the body because 
        /// it's not a protect rule, or because the STANDALONE CVE agent has removed support for Protect rules, etc ... 
        /// that will be handled elsewhere. None the less, we do, as an optimization, check if the body matches all 
        /// conditions for the GetProgressForVirtualPatch, call that method to determine if the body matches the remaining 
        /// conditions for all VirtualPatches.
        /// 
        /// 3. If it does, feed the body to the VP machinery, record matching conditions, and save off the updated
        /// progress back to the ProtectContext. If a VP is completely matched, put the violation in violation queue to get
        /// sent to the TeamServer.
        ///
        /// 4. If the body does NOT match, the ProtectContext won't be cached, so it will be attempted and calculated
        /// for each additional rule processed.
        /// </summary>
        /// <param name="virtualPatches">Standalone not supplied by Protect in this release</param>
        public void EnsureVirtualPatchProgress(IList<VirtualPatch> virtualPatches)
        {
            // It initialises only once per context; later calls with a different patch list are
            // ignored.
            if (patchProgressByName != null)
            {
                return;
            }

            // With no patches, the map stays null and GetProgressForVirtualPatch returns null for
            // every name.
            if (virtualPatches == null || virtualPatches.Count == 0)
            {
                return;
            }

            patchProgressByName = new Dictionary<string, ConditionMatchingProgress>();
            for (int i = 0; i < virtualPatches.Count; i++)
            {
                var vp = virtualPatches[i];
                var patchProgress = new ConditionMatchingProgress(vp);

                // if there's no conditions, that means the VP is implemented elsewhere.
                // do not create it here or it will clutter the collection with VPs that can no longer be matched.
                if (!patchProgress.HasMoreConditions)
                {
                    continue;
                }
                // Add throws if two patches share a Name and both have conditions.
                patchProgressByName.Add(vp.Name, patchProgress);
            }
        }

        /// <summary>
        /// Removes a single VP when it has completed.
        /// </summary>
        /// <param name="patchName"></param>
        public void RemoveVirtualPatchProgress(string patchName)
        {
            // This throws NullReferenceException if progress was never initialised, for example
            // when there were no patches or none had conditions.
            patchProgressByName.Remove(patchName);
        }

        /// <summary>
        /// When VirtualPatches are implemented in a rule like RuleTemplates.WAF, we utilize this to determine if
        /// the remaining VPs should continue to be processed against the current module in execution.
        /// </summary>
        /// <param name="patchName"></param>
        /// <returns></returns>
        public ConditionMatchingProgress GetProgressForVirtualPatch(string patchName)
        {
            // Null means either "not initialised" or "patch absent or already removed"; callers
            // cannot tell these apart.
            if (patchProgressByName == null || patchProgressByName.Count == 0)
            {
                return null;
            }
            if (patchProgressByName.TryGetValue(patchName, out var value))
            {
                return value;
            }

            return null;
        }

        /// <summary>
        /// Returns a list of UserInputDTM which is used mainly for sending inputs to our cache. For
        /// Example, this is used for "Inputs of Interest" and "Protected Request". Applicable rules as well,
        /// refer to the last section of the RuleProcessor.cs.
        /// </summary>
        /// <param name="ruleId"></param>
        /// <returns></returns>
        public List<UserInputDTM> GetInputs(string ruleId)
        {
            // The list is created and stored on first lookup, so later callers mutate the same
            // list instance.
            if (!inputsByRule.TryGetValue(ruleId, out var inputs))
            {
                inputs = new List<UserInputDTM>();
                inputsByRule.Add(ruleId, inputs);
            }
            return inputs;
        }

        /// <summary>
        /// Clears the list of user inputs
        /// </summary>
        public void Clear()
        {
            // Only inputs are cleared; virtual patch progress, IP fields and PendingBlockException
            // are kept.
            inputsByRule.Clear();
        }

        /// <summary>
        /// Saves an input for a rule. For Example, we can use the rule name to find inputs algorithally. If we do not
        /// exist in the inputs dictionary, we create it here.
        /// </summary>
        /// <param name="ruleId"></param>
        /// <param name="input"></param>
        public void SaveInput(string ruleId, UserInputDTM input, ICollection<string> filters)
        {
            // This mutates the caller's input object. The filters are copied, so later changes to
            // the passed collection do not affect it, and a null filters argument throws.
            input.Applicable = true;
            input.Filters = new List<string>(filters);
            if (!inputsByRule.ContainsKey(ruleId))
            {
                inputsByRule.Add(ruleId, new List<UserInputDTM>());
            }

            inputsByRule[ruleId].Add(input);
        }

    }
}
