/*
 * Decorates a concrete ProtectContext behind IProtectContext, forwarding every property and method
 * to it unchanged. The single addition is in SaveInput, which reports each save to the sensor
 * provider after the inner save finishes, whether or not it threw. Both collaborators come in
 * through the constructor and are kept for the wrapper's lifetime. All per-request state lives in
 * the inner context, so values written through the wrapper are read back from that same inner
 * object.
 */
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Product.Protect.Rules.Xxe;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Product.Protect.VirtualPatches;
using LanlaTra.Protect.VirtualPatches;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedProtectContext : IProtectContext
    {
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;
        /// <summary>
        /// Holds all request state; the wrapper keeps no fields of its own beyond these two
        /// references.
        /// </summary>
        private readonly ProtectContext _protectContext;

        public WrappedProtectContext(ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider, ProtectContext protectContext)
        {
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
            _protectContext = protectContext;
        }

        public bool RequestStarted
        {
            get => _protectContext.RequestStarted;
            set => _protectContext.RequestStarted = value;
        }

        public List<(string, IList<string>)> ParametersPendingRequestStart => _protectContext.ParametersPendingRequestStart;
        public bool IsAllowListed
        {
            get => _protectContext.IsAllowListed;
            set => _protectContext.IsAllowListed = value;
        }

        public IPAddress RemoteIpAddress => _protectContext.RemoteIpAddress;
        public List<IPAddress> ForwardedIpAddresses => _protectContext.ForwardedIpAddresses;
        public string LogSource => _protectContext.LogSource;
        public XmlContext XmlContext
        {
            get => _protectContext.XmlContext;
            set => _protectContext.XmlContext = value;
        }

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

        public void SaveInput(string ruleId, UserInputDTM input, ICollection<string> filters)
        {
            // The notification sits in finally, so InputObserved is called even when the inner
            // save throws; the exception still propagates to the caller after the provider has
            // been told.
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

        /// <summary>
        /// NotNullWhen(true) is repeated on the wrapper's own signature so nullable analysis still
        /// knows result is set whenever true is returned.
        /// </summary>
        public bool TryGetMetadata(string key, [NotNullWhen(true)] out object result)
        {
            return _protectContext.TryGetMetadata(key, out result);
        }

        /// <summary>
        /// Because result is declared out T, overload resolution binds to the inner generic
        /// TryGetMetadata&lt;T&gt; rather than the object overload, so the inner context decides
        /// how the stored value is typed.
        /// </summary>
        public bool TryGetMetadata<T>(string key, [NotNullWhen(true)] out T result)
        {
            return _protectContext.TryGetMetadata(key, out result);
        }

        public bool HasInput(string ruleId, UserInputType inputType, string inputValue)
        {
            return _protectContext.HasInput(ruleId, inputType, inputValue);
        }
    }
}
