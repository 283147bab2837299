/*
 * Decorates an AttackListener so each request-lifecycle callback runs inside a Protect profiler
 * step, while the two configuration calls pass straight through untimed. Steps come from the
 * Protect factory's minimum-time variant. They exist only when timings and Protect are both
 * enabled, and they are opened with MinimumStepTime as the save threshold.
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
	public class WrappedAttackListener : IAttackListener
	{
		/// <summary>
		/// Because this is typed to the concrete Protect factory, the Assess flag never gates these
		/// steps.
		/// </summary>
		private readonly ProfilerProtectStepFactory _profilerStepFactory;
		private readonly AttackListener _attackListener;

		public WrappedAttackListener(ProfilerProtectStepFactory profilerStepFactory, AttackListener attackListener)
		{
			_profilerStepFactory = profilerStepFactory;
			_attackListener = attackListener;
		}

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
			// The step opens before the inner call and closes after it through using, including
			// when the call throws; each step name matches its listener method.
			using var _ = _profilerStepFactory.CreateStepMinTiming("AttackListener_OnRequestStart");
			_attackListener.OnRequestStart(request);
		}

		public void OnParameterResolved(RequestData request, string parameterName, IList<string> parameterValues)
		{
			using var _ = _profilerStepFactory.CreateStepMinTiming("AttackListener_OnParameterResolved");
			_attackListener.OnParameterResolved(request, parameterName, parameterValues);
		}

		public void OnFileUploadResolved(RequestData request, string fileName)
		{
			using var _ = _profilerStepFactory.CreateStepMinTiming("AttackListener_OnFileUploadResolved");
			_attackListener.OnFileUploadResolved(request, fileName);
		}

		public void OnRequestEnd(RequestData request, ResponseDefinition response)
		{
			using var _ = _profilerStepFactory.CreateStepMinTiming("AttackListener_OnRequestEnd");
			_attackListener.OnRequestEnd(request, response);
		}

		public void OnBodyInputReceived(RequestData request, StructuredDataInputPart input)
		{
			using var _ = _profilerStepFactory.CreateStepMinTiming("AttackListener_OnBodyInputReceived");
			_attackListener.OnBodyInputReceived(request, input);
		}
	}
}
