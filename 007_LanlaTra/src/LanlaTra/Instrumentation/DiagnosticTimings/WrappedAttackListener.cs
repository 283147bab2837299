/*
 * Wraps the attack listener built by the factory. Configuration calls pass straight through, while
 * each request lifecycle callback runs inside a profiler step named after the listener's concrete
 * type and the callback. The inner listener is created once in the constructor, so each wrapper
 * owns a single listener instance.
 */
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.DiagnosticTimings;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Model;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.RequestLifecycleListeners;
using LanlaTra.Product.Protect.StructuredDataParsing;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedAttackListener : IAttackListener
    {
        private readonly ProfilerProtectStepFactory _profilerStepFactory;
        private readonly IAttackListener _attackListener;
        private readonly string _attackListenerName;
        private readonly bool _performanceTimingsEnabled;

        public WrappedAttackListener(
            ProfilerProtectStepFactory profilerStepFactory,
            IAttackListenerFactory attackListenerFactory,
            IConfiguration config)
        {
            _profilerStepFactory = profilerStepFactory;
            _attackListener = attackListenerFactory.Create();
            // Step names are built from this type name, e.g. a listener of type SqlListener
            // produces steps such as SqlListener_OnRequestStart.
            _attackListenerName = _attackListener.GetType().Name;
            // Set only when both protect and the performance metrics feature flag are enabled.
            _performanceTimingsEnabled = config.GetBoolValue("protect.enable") &&
                config.GetBoolValue("agent.dotnet.feature_flags.enable_performance_metrics");
        }

        /// <summary>
        /// Searcher and protect settings are forwarded without a profiler step; only the
        /// per-request callbacks are timed.
        /// </summary>
        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            _attackListener.ConfigureSearchers(searcherSettings);
        }

        public void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings)
        {
            _attackListener.Configure(protectSettings, appSettings);
        }

        public void OnRequestStart(ProtectInfo protectInfo)
        {
            // The step name is concatenated on each call, and the using block disposes the step
            // even when the inner callback throws.
            using (_profilerStepFactory.CreateStepMinTiming(_attackListenerName + "_OnRequestStart"))
            {
                _attackListener.OnRequestStart(protectInfo);
            }
        }

        /// <summary>
        /// The parameters sequence is passed on without being enumerated here, so any lazy
        /// evaluation happens inside the inner listener's timed step.
        /// </summary>
        public void OnParametersResolved(ProtectInfo protectInfo, IEnumerable<(string name, IList<string> values)> parameters)
        {
            using (_profilerStepFactory.CreateStepMinTiming(_attackListenerName + "_OnParametersResolved"))
            {
                _attackListener.OnParametersResolved(protectInfo, parameters);
            }
        }

        public void OnFileUploadsResolved(ProtectInfo protectInfo, IList<string> fileNames)
        {
            using (_profilerStepFactory.CreateStepMinTiming(_attackListenerName + "_OnFileUploadsResolved"))
            {
                _attackListener.OnFileUploadsResolved(protectInfo, fileNames);
            }
        }

        public void OnRequestEnd(ProtectInfo protectInfo, ResponseDefinition response)
        {
            using (_profilerStepFactory.CreateStepMinTiming(_attackListenerName + "_OnRequestEnd"))
            {
                _attackListener.OnRequestEnd(protectInfo, response);
            }
        }

        public void OnBodyInputsReceived(ProtectInfo protectInfo, IEnumerable<StructuredDataInputPart> inputs)
        {
            using (_profilerStepFactory.CreateStepMinTiming(_attackListenerName + "_OnBodyInputsReceived"))
            {
                _attackListener.OnBodyInputsReceived(protectInfo, inputs);
            }
        }
    }
}
