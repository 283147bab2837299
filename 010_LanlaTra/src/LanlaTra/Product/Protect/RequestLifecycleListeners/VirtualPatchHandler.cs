/*
 * Blocks requests that match configured virtual patches. Configure builds an evaluator from the
 * app's patch list, or clears it when the list is missing or empty; while it is cleared, the
 * request hooks do nothing. OnRequestStart checks headers and then the URL, and
 * OnParameterResolved checks each resolved parameter; each hook first refreshes the context's
 * patch progress. Any match is logged, recorded as a blocked sample, and ends the request by
 * throwing AttackBlockedException.
 */
using DalteNo.TeamServerMessages;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using LanlaTra.Model;
using LanlaTra.Product.Protect.Loggers;
using LanlaTra.Product.Protect.VirtualPatches;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using DalteNo.Config;

namespace LanlaTra.Product.Protect.RequestLifecycleListeners
{
	public class VirtualPatchHandler : IVirtualPatchHandler
	{
		private const string RuleId = "virtual-patch";

		private static readonly ILogger Logger = NLogManager.CreateLogger("VirtualPatchHandler");

		private readonly IProtectSampleRecorder _sampleRecorder;
		private readonly IProtectLogsManager _protectLogs;

		private VirtualPatchEvaluator? _evaluator;
		private IReadOnlyList<VirtualPatch> _virtualPatches;

		/// <summary>
		/// Lets the compiler treat _evaluator as non-null after an Enabled check in the hooks.
		/// </summary>
		[MemberNotNullWhen(true, nameof(_evaluator))]
		private bool Enabled => _evaluator != null;

		public VirtualPatchHandler(IProtectSampleRecorder sampleRecorder, IProtectLogsManager protectLogs)
		{
			_sampleRecorder = sampleRecorder;
			_protectLogs = protectLogs;
		}


		public void Configure(ProtectSettings protectSettings, AppProtectSettings? appSettings)
		{
			if (appSettings?.VirtualPatches is {Count: > 0})
			{
				_virtualPatches = new List<VirtualPatch>(appSettings?.VirtualPatches ?? Array.Empty<VirtualPatch>());
				_evaluator = new VirtualPatchEvaluator(_virtualPatches);
				Logger.Debug(() => $"Virtual patches loaded. Patches: {string.Join(",", _virtualPatches.Select(v => "'" + v.Name + "'"))}");
			}
			else
			{
				// _virtualPatches keeps its previous list, but the Enabled guards stop the hooks
				// from reading it.
				_evaluator = null;
				Logger.Debug(() => $"No virtual patches defined.");
			}
		}

		public void OnRequestStart(ProtectInfo protectInfo)
		{
			if (!Enabled)
			{
				return;
			}
			if (protectInfo.ProtectContext is { } context)
			{
				context.PopulateVirtualPatchProgress(_virtualPatches);
			}

			// A header match throws out of RaiseVirtualPatchViolation, so the URL check below runs
			// only when no header patch matched.
			if (_evaluator.TryEvaluateHeaders(protectInfo, out var virtualPatch))
			{
				RaiseVirtualPatchViolation(protectInfo, virtualPatch);
			}

			if (_evaluator.TryEvaluateUrl(protectInfo, out var patch))
			{
				RaiseVirtualPatchViolation(protectInfo, patch);
			}
		}

		public void OnParameterResolved(ProtectInfo protectInfo, string parameterName, IList<string> parameterValues)
		{
			if (!Enabled)
			{
				return;
			}
			protectInfo.ProtectContext?.PopulateVirtualPatchProgress(_virtualPatches);

			if (_evaluator.TryEvaluateParameter(protectInfo.ProtectContext, parameterName, parameterValues, out var patch))
			{
				RaiseVirtualPatchViolation(protectInfo, patch);
			}
		}

		private void RaiseVirtualPatchViolation(ProtectInfo protectInfo, VirtualPatch? patch)
		{
			// patch is nullable, so its name and UUID may print empty, and the log then receives
			// an empty-string UUID.
			var message = $"The virtual patch {patch?.Name} - {patch?.Uuid} was triggered by this request.";
			_protectLogs.LogVirtualPatch(patch?.Uuid ?? string.Empty, message, protectInfo);

			Logger.Debug(message);

			var details = new ProtectRuleSampleDTM
			{
				Details = new JRaw(JsonUtil.SerializeObject(new VirtualPatchDetailsDTM
				{
					Uuid = patch?.Uuid,
				})),
				Blocked = true,
				Timestamp = new ProtectRuleSampleTimestamp(DateTime.UtcNow),
			};

			// Recorded as BlockedOnEntry, stamped with the current UTC time rather than an input
			// time, and carrying only the patch UUID as details.
			_sampleRecorder.RecordSample(protectInfo, RuleId, details, RuleAttackResult.BlockedOnEntry, false);

			// The throw is what blocks the request: callers never see this method return normally.
			throw new AttackBlockedException(message);
		}
	}
}
