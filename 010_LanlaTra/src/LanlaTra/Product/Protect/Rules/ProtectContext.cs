using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Product.Protect.Rules.Xxe;
using LanlaTra.Product.Protect.VirtualPatches;
using System.Collections.Concurrent;
using DalteNo.Utilities;
using System.Collections.Generic;
using System.Net;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Protect.VirtualPatches;

namespace LanlaTra.Product.Protect.Rules
{
    /// <summary>A context that holds various request specific information.</summary>
    /// <remarks>
    /// This class down below should be considered analogous to the dotnet based "HttpContext,"
    /// although it is not a one-to-one mapping. Other servers besides dotnet, notably Go, can be
    /// supported if this class is passed around everywhere, that is we do not reference a static
    /// variables (dotnet based HttpContext) hidden anywhere.
    /// </remarks>
    public class ProtectContext : IProtectContext
    {
        #region Public Properties

        /// <summary>
        /// If true the app server created a request object, else the request does not have a valid
        /// </summary>
        public bool RequestStarted { get; set; }

        /// <summary>Can be set to request that agent watching be skipped if true.</summary>
        public bool IsAllowListed { get; set; }

        /// <inheritdoc/>
        public IPAddress RemoteIpAddress { get; }

        /// <inheritdoc/>
        public List<IPAddress> ForwardedIpAddresses { get; } = new List<IPAddress>();

        /// <inheritdoc/>
        public string LogSource { get;  }

        /// <inheritdoc/>
        public List<(string parameterName, IList<string> parameterValues)> ParametersPendingRequestStart { get; } = new List<(string parameterName, IList<string> parameterValues)>();

        /// <inheritdoc/>
        public XmlContext XmlContext { get; set; }

        #endregion

        #region Private Fields

        private readonly ConcurrentDictionary<string, ConditionMatchingProgress> _virtualPatchProgress = new ConcurrentDictionary<string, ConditionMatchingProgress>();
        private readonly ConcurrentInputMap _inputs = new ConcurrentInputMap();
        private readonly ConcurrentDictionary<string, UserInputDTM> _resolvedPaths = new ConcurrentDictionary<string, UserInputDTM>();
        private readonly ConcurrentDictionary<string, object> _metadata = new ConcurrentDictionary<string, object>();

        #endregion

        #region Constructors

        /// <summary>
        /// Creates an empty instance.
        /// </summary>
        /// <remarks>
        /// This is unusual, but valid.  In certain cases we are processing a request or other
        /// event that doesn't have access to the normal request level information, but needs to
        /// create a protect context regardless. We anticipate that this will be less common in our
        /// future supported application servers, but for now, it is supported.
        /// </remarks>
        public ProtectContext()
        {
        }

        /// <summary>
        /// Creates an instance.
        /// </summary>
        /// <param name="remoteIp">The ip-address of the remote client.</param>
        /// <param name="forwardedIps">An array of forwarded to ip-address that we can pull the
        /// last source from.</param>
        public ProtectContext(string remoteIp, string[] forwardedIps)
        {
            // Record the TCP remote ip-address.
            if (remoteIp != null)
            {
                if (IPAddress.TryParse(remoteIp, out var ip))
                {
                    RemoteIpAddress = ip;
                }
            }

            // Record the X-Forwarded-For IP addresses.
            if (forwardedIps != null)
            {
                foreach (var item in forwardedIps)
                {
                    if (IPAddress.TryParse(item.Trim(), out var ip))
                    {
                        ForwardedIpAddresses.Add(ip);
                    }
                }
            }

            // The first parsed forwarded address wins over the remote one. If none parse, the raw
            // remoteIp string is kept even when it failed to parse.
            LogSource = ForwardedIpAddresses.Count > 0 ? ForwardedIpAddresses[0].ToString() : remoteIp;
        }

        #endregion

        #region Public Methods and Functions

        /// <inheritdoc/>
        public void AddPendingParameter(string parameterName, IList<string> parameterValues)
        {
            // Parameters are only queued before RequestStarted is set. Later calls are ignored.
            if (RequestStarted == false)
            {
                ParametersPendingRequestStart.Add((parameterName, parameterValues));
            }
        }

        /// <inheritdoc/>
        public void PopulateVirtualPatchProgress(IReadOnlyList<VirtualPatch> virtualPatches)
        {
            // A null list is treated as empty.
            var virtualPatchesToProcess = virtualPatches ?? System.Array.Empty<VirtualPatch>();

            foreach (var vp in virtualPatchesToProcess)
            {
                var progress = new ConditionMatchingProgress(vp);
                // Only patches with unsatisfied conditions are tracked. For any other patch,
                // GetProgressForVirtualPatch returns null. When names repeat, the first patch's
                // progress is kept.
                if (progress.HasUnsatisfiedConditions)
                {
                    _virtualPatchProgress.TryAdd(vp.Name, progress);
                }
            }
        }

        /// <inheritdoc/>
        public ConditionMatchingProgress GetProgressForVirtualPatch(string patchName)
        {
            return _virtualPatchProgress.TryGetValue(patchName, out var progress) ? progress : null;
        }

        /// <inheritdoc/>
        public List<UserInputDTM> GetInputs(string ruleId)
        {
            return _inputs.GetInputsForRule(ruleId);
        }

        /// <inheritdoc/>
        public void Clear()
        {
            // Resolved paths, metadata and virtual patch progress are left as they are.
            _inputs.Clear();
            ParametersPendingRequestStart.Clear();
        }

        /// <inheritdoc />
        public void SaveInput(string ruleId, UserInputDTM input, ICollection<string> filters)
        {
            // The input passed in is changed in place. Filters is copied so the caller's
            // collection can change afterwards. A null filters argument throws.
            input.Applicable = true;
            input.Filters = new List<string>(filters);

            _inputs.AddInputForRule(ruleId, input);
        }

        /// <inheritdoc />
        public void SaveResolvedPath(string path, UserInputDTM input) => _resolvedPaths.AddOrUpdate(path, key => input, (key, existing) => input);

        /// <inheritdoc />
        public bool TryGetResolvedPath(string path, out UserInputDTM input) => _resolvedPaths.TryGetValue(path, out input);

        /// <inheritdoc />
        public void AddOrUpdateMetadata(string key, object obj) => _metadata.AddOrUpdate(key, obj);

        public bool TryGetMetadata(string key, out object result) => _metadata.TryGetValue(key, out result);

        public bool TryGetMetadata<T>(string key, out T result)
        {
            if (_metadata.TryGetValue(key, out var value) && value is T typed)
            {
                result = typed;
                return true;
            }

            result = default;
            return false;
        }

        /// <inheritdoc />
        public bool HasInput(string ruleId, UserInputType inputType, string inputValue)
        {
            return _inputs.HasInputForRuleAndType(ruleId, inputType, inputValue);
        }

        #endregion
    }
}
