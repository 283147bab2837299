/*
 * Coordinates per-request protection for the rules and handlers injected into it. Initialize
 * builds pattern searcher settings from the protect feature config, gives them to the attack
 * listener, rule collection and bot blocker, reads "protect.enable", then runs Configure.
 * Configure can turn protection off at runtime but cannot turn it on. Per request, OnRequestStart
 * checks the IP allowlist, marks the context started, runs the bot, denylist and virtual patch
 * handlers, replays queued parameters, and then notifies the attack listener. Later events are
 * filtered by ShouldIgnoreEvent, which reads the ambient request context instead of the request
 * passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Platform;
using LanlaTra.Protect.IpAddress;
using LanlaTra.Protect.Resources;
using LanlaTra.Protect.Rules;
using LanlaTra.Protect.RequestLifecycleListeners;
using LanlaTra.Protect.StructuredDataParsing;
using NLog;

namespace LanlaTra.Protect
{
	public class ProtectManager : IProtectManager
	{
		public bool Enabled { get; private set; }
		private readonly IpAllowlist _ipAllowlist = new IpAllowlist();
		private readonly IConfiguration _config;
		private readonly IRequestContext _requestContext;
		private readonly IAttackListener _attackListener;
		private readonly IBotBlockingHandler _botBlocker;
		private readonly IIpDenylistHandler _ipBlocker;
		private readonly IVirtualPatchHandler _virtualPatchHandler;
		private readonly IStructuredDataInputParser _structuredDataInputParser;
		private readonly ProtectRuleCollection _rules;
		private readonly ISearcherSettingsLoader _searcherSettingsLoader;
		private readonly ISensorsEnvironment _sensorsEnvironment;
		private static readonly ILogger Logger = NLogManager.CreateLogger("ProtectManager");

		public ProtectManager(
			IConfiguration config,
			IRequestContext requestContext,
			ProtectRuleCollection rules,
			IAttackListener attackListener,
			IBotBlockingHandler botBlocker,
			IIpDenylistHandler ipBlocker,
			IVirtualPatchHandler virtualPatchHandler,
			IStructuredDataInputParser structuredDataInputParser,
			ISensorsEnvironment sensorsEnvironment,
			ISearcherSettingsLoader searcherSettingsLoader
		)
		{
			_config = config;
			_requestContext = requestContext;
			_rules = rules;
			_attackListener = attackListener;
			_botBlocker = botBlocker;
			_ipBlocker = ipBlocker;
			_virtualPatchHandler = virtualPatchHandler;
			_structuredDataInputParser = structuredDataInputParser;
			_sensorsEnvironment = sensorsEnvironment;
			_searcherSettingsLoader = searcherSettingsLoader;
		}

		/// <summary>
		/// Searchers are configured before Enabled is read, so they are set up even when protection
		/// starts disabled. Configure relies on Enabled being assigned first.
		/// </summary>
		public void Initialize(ProtectSettings protectSettings, AppProtectSettings appProtectSettings)
		{
			var patternSearcherSettings = _searcherSettingsLoader.GetPatternSearcherSettings(
				_sensorsEnvironment.ServerInfo.FeatureConfig.Features.Protect,
				_config
			);

			_attackListener.ConfigureSearchers(patternSearcherSettings);
			_rules.ConfigureSearchers(patternSearcherSettings);
			_botBlocker.ConfigureSearchers(patternSearcherSettings);

			Enabled = _config.GetBoolValue("protect.enable");

			Configure(_config, protectSettings, appProtectSettings);
		}

		public void Configure(IConfiguration config, ProtectSettings protectSettings, AppProtectSettings appProtectSettings)
		{
			// A runtime disable is final. Once Enabled is false, neither branch below can set it
			// to true again, so turning protection back on requires a new Initialize.
			if (!protectSettings.Enabled && Enabled)
			{
				Logger.Info(() => "Protect has been disabled.");
				Enabled = false;
				return;
			}

			// When both flags are false, nothing is logged and no handler is configured.
			if (!Enabled && protectSettings.Enabled)
			{
				Logger.Warn("Protect cannot be enabled without a restart.  Please restart to enable protect");
			}
			else if (Enabled && protectSettings.Enabled)
			{
				Logger.Debug(() => $"Configuring ProtectManager with { appProtectSettings?.ProtectionRules.Count } protection rules.");

				Enabled = true;

				// The rules are configured before the handlers that receive the same protect and
				// app settings.
				_rules.Configure(_config);

				_attackListener.Configure(protectSettings, appProtectSettings);
				_botBlocker.Configure(protectSettings, appProtectSettings);
				_ipBlocker.Configure(protectSettings, appProtectSettings);
				_virtualPatchHandler.Configure(protectSettings, appProtectSettings);
				_ipAllowlist.Configure(protectSettings);

				Logger.Info(() => $"ProtectManager configured with { _rules.InputTracingRules.Count } input tracing rules (Enabled: { Enabled }).");
			}
		}

		public void OnRequestStart(RequestData request)
		{
			if (!Enabled)
			{
				return;
			}

			var context = request?.ProtectContext;

			if (context == null)
			{
				Logger.Warn(() => "OnRequestStart:  ProtectContext was null, cancelling.  Url: " + request?.Uri);
				return;
			}

			// Setting IsAllowListed makes ShouldIgnoreEvent true for the rest of this request, so
			// end, upload, parameter and body events are all dropped. RequestStarted also stays
			// false.
			if (_ipAllowlist.IsAllowlisted(context))
			{
				// do not perform any protection analysis or output any protection information
				Logger.Debug(() => $"IP {context.RemoteIpAddress}/[{string.Join(", ", context.ForwardedIpAddresses.Select(f => f.ToString()))}] on allowlist.  Disabling Protect Analysis.");
				context.IsAllowListed = true;
				return;
			}

			// RequestStarted is set before the handlers and the replay run. Any parameter resolved
			// from here on goes straight to ProcessParameterResolved instead of being queued.
			context.RequestStarted = true;
			Logger.Trace(() => $"ProtectManager: OnRequestStart, Request: {request.Uri ?? "null"}, qs: {request.QueryString}, {request.Headers?.Count()} headers");

			_botBlocker.OnRequestStart(request);
			_ipBlocker.OnRequestStart(request);
			_virtualPatchHandler.OnRequestStart(request);

			// These entries were queued by OnParameterResolved before the request started. They
			// are replayed in arrival order, after the blocking and patch handlers and before the
			// attack listener's start hook.
			for (var i = 0; i < context.ParametersPendingRequestStart.Count; ++i)
			{
				var (name, values) = context.ParametersPendingRequestStart[i];
				ProcessParameterResolved(request, name, values);
			}

			_attackListener.OnRequestStart(request);
		}

		public void OnRequestEnd(RequestData request, ResponseDefinition response)
		{
			// The check uses the current ambient request, not the request argument. If no current
			// request or protect context is found, the end event is skipped.
			if (ShouldIgnoreEvent())
			{
				return;
			}

			Logger.Trace(() => $"ProtectManager: OnRequestEnd, Request: {request?.Uri ?? response.RequestUrl ?? "null"}, Response: {response?.ResponseStatus ?? "null"}.");

			_attackListener.OnRequestEnd(request, response);
		}

		public void OnFileUploadResolved(RequestData request, string fileName)
		{
			if (ShouldIgnoreEvent())
			{
				return;
			}
			_attackListener.OnFileUploadResolved(request, fileName);
		}

		/// <summary>
		/// Handles both keys and values
		/// </summary>
		/// <param name="request"></param>
		/// <param name="parameterName">The parameter name.  THIS is a potential attack mechanism as well, as they can control the name via HPP</param>
		/// <param name="parameterValues">The parameter value</param>
		public void OnParameterResolved(RequestData request, string parameterName, IList<string> parameterValues)
		{
			var context = request?.ProtectContext;
			if (!Enabled || context == null)
			{
				return;
			}
			
			// Parameters can resolve before OnRequestStart runs. They are held on the context so
			// the start sequence runs first, and they are replayed there.
			if (!context.RequestStarted) 
			{
				context.AddPendingParameter(parameterName, parameterValues);
				return;
			}

			ProcessParameterResolved(request, parameterName, parameterValues);
		}

		/// <summary>
		/// The virtual patch handler always sees the raw values. After that, each value is given to
		/// the structured data parser. Any value that yields one or more parts is sent to
		/// OnBodyInputReceived and is removed from what the attack listener sees as a parameter.
		/// For example, with values ["a", v], where v parses into two parts, those parts go to body
		/// input and the listener gets the name with ["a"].
		/// </summary>
		private void ProcessParameterResolved(RequestData request, string parameterName, IList<string> parameterValues)
		{
			if (ShouldIgnoreEvent())
			{
				return;
			}

			_virtualPatchHandler.OnParameterResolved(request, parameterName, parameterValues);

			// This is the single-value path, with no filtered list. A lone value that yields no
			// parts is forwarded in the caller's original list.
			if (parameterValues.Count == 1)
			{

				var inputList = _structuredDataInputParser.ParseString(parameterValues[0])
					.ToList();

				if (inputList.Count > 0)
				{
					OnBodyInputReceived(request, inputList);
					return;
				}
				_attackListener.OnParameterResolved(request, parameterName, parameterValues);
				return;
			}

			// otherwise if we have 2 or more checks we need to handle it
			var filteredParameterValues = new List<string>(parameterValues.Count);

			for (var i = 0; i < parameterValues.Count; ++i)
			{
				var inValue = parameterValues[i];

				var inputList = _structuredDataInputParser.ParseString(inValue)
					.ToList();

				if (inputList.Count > 0)
				{
					OnBodyInputReceived(request, inputList);
					continue;
				}
				filteredParameterValues.Add(inValue);
			}

			// If every value parsed into parts, or the list was empty, the attack listener gets no
			// parameter call at all.
			if (filteredParameterValues.Count > 0)
			{
				_attackListener.OnParameterResolved(request, parameterName, filteredParameterValues);
			}
		}

		public virtual void OnBodyInputReceived(RequestData request, IEnumerable<StructuredDataInputPart> inputList)
		{
			if (ShouldIgnoreEvent())
			{
				return;
			}

			// Each part is passed to the listener separately, in enumeration order.
			foreach (var part in inputList)
			{
				_attackListener.OnBodyInputReceived(request, part);
			}
		}

		public bool ShouldIgnoreEvent()
		{
			// Returns true when protection is off, when there is no current request or protect
			// context, or when the request was allowlisted in OnRequestStart.
			return
				!Enabled ||
				_requestContext.Current?.ProtectContext == null ||
				_requestContext.Current.ProtectContext.IsAllowListed;
		}
	}
}
