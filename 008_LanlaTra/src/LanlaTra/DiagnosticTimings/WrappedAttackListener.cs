/*
 * Decorates an AttackListener so each per-request callback runs inside a profiler step from the
 * protect step factory, while the two configuration calls pass straight through untimed. Step
 * names join the listener type and callback name with an underscore, for example
 * AttackListener_OnRequestStart, which keeps the timings for each callback apart. Every call
 * forwards its arguments to the wrapped listener as given and adds no other behavior.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Protect.RequestLifecycleListeners;
using LanlaTra.Protect.StructuredDataParsing;

namespace LanlaTra.DiagnosticTimings
{
    /// <summary>
    /// To acquire timing data around attack listener calls.
    /// </summary>
    public class WrappedAttackListener : IAttackListener
    {
        private readonly ProfilerProtectStepFactory _profilerStepFactory;
        private readonly AttackListener _attackListener;

        public WrappedAttackListener(ProfilerProtectStepFactory profilerStepFactory, AttackListener attackListener)
        {
            _profilerStepFactory = profilerStepFactory;
            _attackListener = attackListener;
        }

        /// <summary>
        /// Searcher and protect configuration are forwarded without a step, so they never appear
        /// among the callback timings.
        /// </summary>
        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            _attackListener.ConfigureSearchers(searcherSettings);
        }

        public void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings)
        {
            _attackListener.Configure(protectSettings, appSettings);
        }

        public void OnRequestStart(RequestData request)
        {
            // The using block disposes the step even when the inner listener throws, so the timed
            // span ends with the call either way.
            using (_profilerStepFactory.CreateStepMinTiming($"{nameof(AttackListener)}_{nameof(OnRequestStart)}"))
            {
                _attackListener.OnRequestStart(request);
            }
        }

        public void OnParameterResolved(RequestData request, string parameterName, IList<string> parameterValues)
        {
            using (_profilerStepFactory.CreateStepMinTiming($"{nameof(AttackListener)}_{nameof(OnParameterResolved)}"))
            {
                // The parameter value list is handed on as the same reference, so the inner
                // listener sees exactly what the caller resolved.
                _attackListener.OnParameterResolved(request, parameterName, parameterValues);
            }
        }

        public void OnFileUploadResolved(RequestData request, string fileName)
        {
            using (_profilerStepFactory.CreateStepMinTiming($"{nameof(AttackListener)}_{nameof(OnFileUploadResolved)}"))
            {
                _attackListener.OnFileUploadResolved(request, fileName);
            }
        }

        public void OnRequestEnd(RequestData request, ResponseDefinition response)
        {
            using (_profilerStepFactory.CreateStepMinTiming($"{nameof(AttackListener)}_{nameof(OnRequestEnd)}"))
            {
                _attackListener.OnRequestEnd(request, response);
            }
        }

        public void OnBodyInputReceived(RequestData request, StructuredDataInputPart input)
        {
            using (_profilerStepFactory.CreateStepMinTiming($"{nameof(AttackListener)}_{nameof(OnBodyInputReceived)}"))
            {
                _attackListener.OnBodyInputReceived(request, input);
            }
        }
    }
}
