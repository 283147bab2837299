/*
 * Forwards each IProtectContext member to a concrete ProtectContext and adds one side effect:
 * every SaveInput call reports an observed input to the profiler sensor provider. The wrapper
 * keeps no request state of its own. All property reads and writes go straight to the inner
 * context. Callers holding the wrapper and code holding the ProtectContext directly therefore
 * share the same state. The only extra collaborator is the sensor provider, which sees inputs but
 * not the other calls.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Product.Protect.Rules.Xxe;
using LanlaTra.Product.Protect.VirtualPatches;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedProtectContext : IProtectContext
    {
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
        private readonly ProtectContext _protectContext;

        public WrappedProtectContext(ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider,
            ProtectContext protectContext)
        {
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
            _protectContext = protectContext;
        }

        /// <summary>
        /// The setter writes through, so a flag set on the wrapper is immediately visible to any
        /// code that reads the inner ProtectContext directly.
        /// </summary>
        public bool RequestStarted { get => _protectContext.RequestStarted; set => _protectContext.RequestStarted = value; }
        public List<(string parameterName, IList<string> parameterValues)> ParametersPendingRequestStart => _protectContext.ParametersPendingRequestStart; 
        public bool IsAllowListed { get => _protectContext.IsAllowListed; set => _protectContext.IsAllowListed = value; }
        public IPAddress RemoteIpAddress => _protectContext.RemoteIpAddress;
        public List<IPAddress> ForwardedIpAddresses => _protectContext.ForwardedIpAddresses;
        public string LogSource => _protectContext.LogSource;
        public XmlContext XmlContext { get => _protectContext.XmlContext; set => _protectContext.XmlContext = value; }

        public void AddPendingParameter(string parameterName, IList<string> parameterValues)
        {
            _protectContext.AddPendingParameter(parameterName, parameterValues);
        }

        public void PopulateVirtualPatchProgress(IReadOnlyList<VirtualPatch> virtualPatches)
        {
            _protectContext.PopulateVirtualPatchProgress(virtualPatches);
        }

        public ConditionMatchingProgress GetProgressForVirtualPatch(string patchName)
        {
            return _protectContext.GetProgressForVirtualPatch(patchName);
        }

        public List<UserInputDTM> GetInputs(string ruleId)
        {
            return _protectContext.GetInputs(ruleId);
        }

        public void Clear()
        {
            _protectContext.Clear();
        }

        /// <summary>
        /// The sensor is notified in a finally block, so an input is counted even when the inner
        /// SaveInput throws. The exception still propagates to the caller after the count.
        /// </summary>
        public void SaveInput(string ruleId, UserInputDTM input, ICollection<string> filters)
        {
            try
            {
                _protectContext.SaveInput(ruleId, input, filters);
            }
            finally
            {
                _telrarioMiniProfilerSensorProvider.InputObserved();
            } 
        }

        public void SaveResolvedPath(string path, UserInputDTM input)
        {
            _protectContext.SaveResolvedPath(path, input);
        }

        public bool TryGetResolvedPath(string path, out UserInputDTM input)
        {
            return _protectContext.TryGetResolvedPath(path, out input);
        }

        public void AddOrUpdateMetadata(string key, object obj)
        {
            _protectContext.AddOrUpdateMetadata(key, obj);
        }

        public bool TryGetMetadata(string key, [NotNullWhen(true)] out object? result)
        {
            return _protectContext.TryGetMetadata(key, out result);
        }

        /// <summary>
        /// The result is non-null only when true is returned, as the NotNullWhen attribute states.
        /// The inner context's lookup decides whether a stored value matches T.
        /// </summary>
        public bool TryGetMetadata<T>(string key, [NotNullWhen(true)] out T? result) where T : notnull
        {
            return _protectContext.TryGetMetadata(key, out result);
        }

        public bool HasInput(string ruleId, UserInputType inputType, string inputValue)
        {
            return _protectContext.HasInput(ruleId, inputType, inputValue);
        }
    }
}
