using System;
using System.Collections.Generic;
using System.Diagnostics;
using DalteNo;
using DalteNo.CommonConfig;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Model;
using LanlaTra.Plugins.Rasp.Rules;
using LanlaTra.Plugins.Rasp.RequestLifecycleListeners;
using LanlaTra.Plugins.Rasp.Rules.Sqlinjection;
using LanlaTra.Sensors;
using LanlaTra.Sensors.BodyParsing;
using LanlaTra.Sensors.Loggers.Protect;
using LanlaTra.Sensors.Rasp;
using LanlaTra.Sensors.Rasp.RequestLifecycleListeners;
using LanlaTra.Sensors.Rasp.Rules.Pathtraversal;
using LanlaTra.Plugins.Rasp.Rules.Xss;
using LanlaTra.Plugins.Rasp.Rules.Xxe;
using LanlaTra.Rasp.Rules.CmdInjection;
using LanlaTra.Rasp.Rules.MethodTampering;
using LanlaTra.Rasp.Rules.UnsafeFileUpload;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Rasp.Rules.Deserialization;
using Context = LanlaTra.Model.IAgentContext;
using Logging = DalteNo.Utilities.Logging;
using RequestContext = LanlaTra.Sensors.RequestContext;

namespace LanlaTra.Plugins.Rasp
{
	/// <summary>
	/// The Rasp Engine!  Yarr!
	/// </summary>
	public class RaspManager : IRaspManager
	{
		#region Public Properties

		/// <summary>
		/// The Rules that will be applied against untrusted input
		/// </summary>
		public List<RaspRule> Rules => _raspRules;

		/// <summary>
		/// We *usually* want to require singleton behavior of the RaspManager, but the C# WebAdmin agent
		/// is part of the this library, but is its own entry point, and memory space from the instrumented monitors.
		/// So we need to provide a way to configure the static state and an accsesor
		/// </summary>
		[Obsolete("Usage of this property is discouraged. Favor ctor injection when possible.")]
		public static RaspManager Instance { get; private set; }

		/// <summary>
		/// If we are disabled, sinks should not be protected.
		/// </summary>
		public bool SinksDisabled { get; private set; }

		/// <summary>
		/// Manages Rasp Samples
		/// </summary>
		public RaspSampleRecorder SampleRecorder => _sampleRecorder;

		/// <summary>
		/// The current execution context, or null if none
		/// </summary>
		public RaspContext CurrentContext => _requestContext.Current?.DefendContext;

		/// <summary>
		/// That data structure factory
		/// </summary>
		public IDataStructureFactory DataStructureFactory => _dataStructureFactory;

		/// <summary>
		/// Cache of input evaluation results
		/// </summary>
		public IAnalysisCache AnalysisCache => _analysisCache;

		/// <summary>
		/// List of NetBlocks that are on the whitelist
		/// </summary>
		public IpBlocklistEntry[] IpWhiteList => _ipWhiteList;

		/// <summary>
		/// Our server settings for the Bot Blocker.
		/// </summary>
		public ProtectSearcherSettings SearcherSettings => _searcherSettings;

		#endregion

		private readonly IDataStructureFactory _dataStructureFactory;
		private IAnalysisCache _analysisCache;

		private readonly IRequestContext _requestContext;
		private readonly LanlaTra.Sensors.Loggers.Protect.IProtectLogsManager _protectLogs;
		private List<IListenRequestLifecycle> _lifecycleListeners = new List<IListenRequestLifecycle>();
		private List<RaspRule> _raspRules = new List<RaspRule>();
		private readonly LanlaTra.Sensors.SensorsInitState _sensorInitState;
		private readonly Config _config;
		private readonly IAnalysisCache _configuredAnalysisCache;

		private SQLInjectionRaspRule _sqlInjectionRule;
		private CmdInjectionRaspRule _cmdInjectionRule;
		private PathTraversalRaspRule _pathTraversalRule;
		private XXERaspRule _xxeRule;
		private XSSRaspRule _reflectedXssRule;
		private UntrustedDeserializationRule _untrustedDeserializationRule;
		private MethodTamperingRaspRule _methodTamperingRule;
		private UnsafeFileUploadRaspRule _unsafeFileUploadRaspRule;
		private bool _disabled;
		private IpBlocklistEntry[] _ipWhiteList;
		private ProtectSearcherSettings _searcherSettings;
		private RaspSampleRecorder _sampleRecorder;
		private Dictionary<IInputAwareRaspRule, ProtectionRule> _ruleSettings;

		public RaspManager(DalteNo.CommonConfig.Config config, LanlaTra.Sensors.SensorsInitState sensorInitState, Context agentContext,
			IDataStructureFactory dataStructureBuilder, IAnalysisCache analysisCache, LanlaTra.Sensors.Loggers.Protect.IProtectLogsManager protectLogsManager)
		{
			_config = config;
			_dataStructureFactory = dataStructureBuilder;
			_protectLogs = protectLogsManager;
			_requestContext = agentContext.Request;
			_sensorInitState = sensorInitState;
			_configuredAnalysisCache = analysisCache;
		}

		private void ConfigureAnalysisCache(Config config)
		{
			if (config.GetBoolValue("protect.analysis_cache.enable", null, null) && _configuredAnalysisCache != null)
			{
				_analysisCache = _configuredAnalysisCache;
			}
			else
			{
				Logging.LogInfo("Protect analysis cache is disabled.");
				_analysisCache = new DisabledAnalysisCache();
			}
		}

		/// <summary>
		/// Initializes the RASP Engine using the configuration 
		/// sent from the server
		/// </summary>
		public void Initialize()
		{
			DefendSettings features = _sensorInitState.ConfigAndPolicy.Config.Defend;
			AppCreationSettings appDefendSettings = _sensorInitState.ConfigAndPolicy.AppCreationSettings;
			var searcherSettings = _sensorInitState.ConfigAndPolicy.Config.SearcherSettings;

			bool enabled =  _config.GetBoolValue("protect.enable", null, null);

			Logging.LogInfo(
				$"Initializing RaspManager. Enabled: {enabled}, {appDefendSettings.Defend.ProtectionRules.Count} Protection rules.");

			_disabled = !enabled;
			_searcherSettings = searcherSettings;
			
			_sampleRecorder = new RaspSampleRecorder(_config, _sensorInitState, _requestContext, _protectLogs);

			ConfigureAnalysisCache(_config);

			SinksDisabled = _disabled ||
			                !_config.GetBoolValue("Telrario.Defend.Sinks", null, null);

			Instance = this;

			if (!_disabled)
			{
				BuildRules(_config, appDefendSettings);
				bool enableAttackRules = _raspRules.Count > 0; // Only attack if there are attack rules enabled
				BuildListeners(features, appDefendSettings.Defend.VirtualPatches, searcherSettings, enableAttackRules);
			}
			
			SetRuleSettings(_config, appDefendSettings);

			_ipWhiteList = GetIpWhitelist(features);

			Logging.LogDebug(
				$"RaspManager configured. Disabled:{_disabled}. SinksDisabled:{SinksDisabled}. Number of Rules:{Rules.Count}.");
		}

		public void Reconfigure(Config config, DefendSettings defend, AppCreationSettings appSettings)
		{
			DefendSettings features = defend;
			AppCreationSettings appDefendSettings = appSettings;

			bool wasDisabled = _disabled;
			_disabled = !config.GetBoolValue("protect.enable", null, null);

			_sampleRecorder.Reconfigure(config);

			ConfigureAnalysisCache(config);

			SinksDisabled = _disabled ||
			                !config.GetBoolValue("Telrario.Defend.Sinks", null, null);

			if (wasDisabled && !_disabled)
			{
				// If it's newly enabled via config, we will need to re-enable these.
				BuildRules(Config.Instance, appDefendSettings);

				bool enableAttackRules = _raspRules.Count > 0; // Only attack if there are attack rules enabled
				BuildListeners(features, appDefendSettings?.Defend?.VirtualPatches, _searcherSettings, enableAttackRules);
			}

			SetRuleSettings(Config.Instance, appDefendSettings);

			_ipWhiteList = GetIpWhitelist(features);

			Logging.LogDebug(
				$"RaspManager re-configured. Disabled:{_disabled}. SinksDisabled:{SinksDisabled}. Number of Rules:{Rules.Count}.");
		}

		public ProtectionRule GetAppRuleConfiguration(RaspRule rule)
		{
			if (_ruleSettings.TryGetValue(rule, out var setting))
			{
				return setting;
			}

			Logging.LogError("Could not rule " + rule.Id + " in settings.  Returning default");
			return new ProtectionRule
			{
				Id = rule.Id,
				Name = rule.Id, // No choice but to use the Id?  Should we set it somewhere?
				Mode = ProtectionMode.OFF,
				BlockAtEntry = false
			};
		}

		public bool IsRuleBlocking(RaspRule rule)
		{
			if (_disabled || rule == null) return false;

			return _ruleSettings.TryGetValue(rule, out var setting) && setting.Mode == ProtectionMode.T_BLOCKING;
		}

		#region Configure Listeners

		private void BuildListeners(DefendSettings defendFeatures, IList<VirtualPatch> virtualPatches,
			ProtectSearcherSettings searcherSettings, bool enableProtectionRules)
		{
			IpBlocklistEntry[] ipBlacklist = GetIpBlacklist(defendFeatures);

			_lifecycleListeners = new List<IListenRequestLifecycle>();

			if (ipBlacklist != null && ipBlacklist.Length > 0)
			{
				_lifecycleListeners.Add(new IPBlacklistListener(ipBlacklist, _protectLogs));
			}

			if (virtualPatches != null && virtualPatches.Count > 0)
			{
				_lifecycleListeners.Add(new VirtualPatchListener(virtualPatches, _protectLogs));
			}

			// Determine if we should block automated scanners that identify themselves
			if (Config.Instance.GetBoolValue("protect.rules.bot-blocker.enable", null, null))
			{
				_lifecycleListeners.Add(new BotBlockingListener(
					searcherSettings.BadBotBlocks,
					_protectLogs));
			}

			if (enableProtectionRules)
			{
				_lifecycleListeners.Add(new AttackListener(this, _protectLogs));
			}
		}

		private void BuildRules(Config config, AppCreationSettings appDefendSettings)
		{
			_raspRules = new List<RaspRule>();

			if (IsRuleTurnedOn(config, appDefendSettings, "sql-injection"))
			{
				_sqlInjectionRule = new SQLInjectionRaspRule();
				_raspRules.Add(_sqlInjectionRule);
			}

			if (IsRuleTurnedOn(config, appDefendSettings, "cmd-injection"))
			{
				_cmdInjectionRule = new CmdInjectionRaspRule(this, config);
				_raspRules.Add(_cmdInjectionRule);
			}

			if (IsRuleTurnedOn(config, appDefendSettings, "reflected-xss"))
			{
				_reflectedXssRule = new XSSRaspRule();
				_raspRules.Add(_reflectedXssRule);
			}

			if (IsRuleTurnedOn(config, appDefendSettings, "path-traversal"))
			{
				_pathTraversalRule = new PathTraversalRaspRule();
				_raspRules.Add(_pathTraversalRule);
			}

			if (IsRuleTurnedOn(config, appDefendSettings, "xxe"))
			{
				_xxeRule = new XXERaspRule();
				_raspRules.Add(_xxeRule);
			}

			if (IsRuleTurnedOn(config, appDefendSettings, "method-tampering"))
			{
				_methodTamperingRule = new MethodTamperingRaspRule(this);
				_raspRules.Add(_methodTamperingRule);
			}

			if (IsRuleTurnedOn(config, appDefendSettings, "untrusted-deserialization"))
			{
				_untrustedDeserializationRule = new UntrustedDeserializationRule();
				_raspRules.Add(_untrustedDeserializationRule);
			}

			if (IsRuleTurnedOn(config, appDefendSettings, "unsafe-file-upload"))
			{
				_unsafeFileUploadRaspRule = new UnsafeFileUploadRaspRule();
				_raspRules.Add(_unsafeFileUploadRaspRule);
			}
		}

		#endregion

		#region Determine Rule State (RCI)

		private static bool IsRuleTurnedOn(Config config, AppCreationSettings appDefendSettings, string ruleId)
		{
			ProtectionMode mode = GetRuleMode(config, appDefendSettings, ruleId, out bool _);
			return mode != ProtectionMode.OFF;
		}

		/// <summary>
		/// Checks the configuration to figure out it a check is blocking, or empty if off
		/// </summary>
		/// <param name="config"></param>
		/// <param name="appDefendSettings"></param>
		/// <param name="ruleID"></param>
		/// <param name="blockAtEntry"></param>
		/// <returns></returns>
		private static ProtectionMode GetRuleMode(Config config, AppCreationSettings appDefendSettings,
			string ruleID, out bool blockAtEntry)
		{
			string modeKey = ConfigUtil.MapProtectRuleToModeConfigKey(ruleID);
			ProtectionMode mode = ConfigUtil.ParseProtectionMode(config.GetStringValue(modeKey, null, appDefendSettings));

			if (mode == ProtectionMode.T_BLOCKING_AT_ENTRY)
			{
				Logging.LogVerbose($"Rule '{ruleID}' configured mode:{mode}");
				mode = ProtectionMode.T_BLOCKING;
				blockAtEntry = true;
			}
			else
			{
				blockAtEntry = false;
			}

			return mode;
		}

		private void SetRuleSettings(Config config, AppCreationSettings appDefendSettings)
		{
			_ruleSettings = new Dictionary<IInputAwareRaspRule, ProtectionRule>();

			foreach (RaspRule rule in _raspRules)
			{
				ProtectionMode mode = GetRuleMode(config, appDefendSettings, rule.Id, out bool BlockAtEntry);

				var setting = new ProtectionRule
				{
					Id = rule.Id,
					Name = rule.Id, // No choice but to use the Id?  Should we set it somewhere?
					Mode = mode,
					BlockAtEntry = BlockAtEntry
				};

				_ruleSettings.Add(rule, setting);
			}

			// Only print rule settings at verbose level to avoid needless looping.
			if (Logging.LogLevel == LoggingLevel.Verbose)
			{
				foreach (var entry in _ruleSettings)
				{
					Logging.LogVerbose(
						$"Rule setting for {entry.Value.Id} - mode: {entry.Value.Mode}, blockOnEntry: {entry.Value.BlockAtEntry}");
				}
			}
		}

		#endregion

		#region IP Lists

		private static IpBlocklistEntry[] GetIpBlacklist(DefendSettings defendFeatures)
		{
			var ipBlocklists = new List<IpBlocklistEntry>();
			if (defendFeatures != null && defendFeatures.IpBlacklists != null)
			{
				foreach (IPFilter iller in defendFeatures.IpBlacklists)
				{
					IpBlocklistEntry blocklistEntry = IPUtil.ConvertToBlocklistEntry(iller);
					if (blocklistEntry != null)
					{
						ipBlocklists.Add(blocklistEntry);
					}
				}
			}

			return ipBlocklists.ToArray();
		}

		private static IpBlocklistEntry[] GetIpWhitelist(DefendSettings defendFeatures)
		{
			var ipWhitelists = new List<IpBlocklistEntry>();
			if (defendFeatures != null && defendFeatures.IpWhitelists != null)
			{
				foreach (IPFilter iller in defendFeatures.IpWhitelists)
				{
					IpBlocklistEntry blocklistEntry = IPUtil.ConvertToBlocklistEntry(iller);
					if (blocklistEntry != null)
					{
						ipWhitelists.Add(blocklistEntry);
					}
				}
			}

			return ipWhitelists.ToArray();
		}

		#endregion

		#region Events from Lifecycle

		/// <summary>
		/// This method is called when the current request starts.  It is the signal that
		/// the listeners to key off of collecting data for the request. 
		/// </summary>
		/// <param name="request"></param>
		public void OnRequestStart(RequestContext request)
		{
			if (_disabled) { return; }

			// Protect First Logic
			var currentContext = request?.DefendContext;
			if (currentContext?.PendingBlockException != null)
			{
				Logging.LogVerbose("Detected pending block exception in PreRequestHandlerExecute: {0}",
					request.DefendContext.PendingBlockException);
				// Protect First Logic
				throw request.DefendContext.PendingBlockException;
			}

			// For some observed requests (css, image), the event which creates the RaspContext wasn't running. Not sure why.
			if (currentContext == null)
			{
				Logging.Log(LoggingLevel.Warn, () => "OnRequestStart:  RaspContext was null, cancelling.  Url: " + request?.Uri);
				return;
			}

			// Whitelist the request IP if needed
			if (IsWhitelisted(currentContext))
			{
				Logging.Log(LoggingLevel.Debug, () =>
					"IP " + currentContext.RemoteIp + "/" + currentContext.XForwardedForIp +
					" on whitelist.  Disabling RASP Analysis.");
				currentContext.IsWhitelisted = true;
			}

			if (currentContext.IsWhitelisted) { return; }

			// Notify each listener of the start event
			foreach (IListenRequestLifecycle listener in _lifecycleListeners)
			{
				listener.OnRequestStart(request);
			}
		}


		/// <summary>
		/// Called at the end of processing an http request
		/// </summary>
		/// <param name="request"></param>
		public void OnRequestEnd(RequestContext request, ResponseDefinition response)
		{
			// Notify each listener of the end event
			if (ShouldIgnoreEvent()) { return; }
			foreach (IListenRequestLifecycle listener in _lifecycleListeners)
			{
				listener.OnRequestEnd(request, response);
			}
		}

		/// <summary>
		/// Called when an uploaded file is confirmed to be a file the user can use in their app workflow
		/// </summary>
		/// <param name="context"></param>
		/// <param name="fileName"></param>
		public void OnFileUploadResolved(RequestContext context, string fileName)
		{
			// Notify each listener of the resolved file upload
			if (ShouldIgnoreEvent()) { return; }
			foreach (IListenRequestLifecycle listener in _lifecycleListeners)
			{
				listener.OnFileUploadResolved(context, fileName);
			}
		}

		public void OnParameterResolved(RequestContext request, string parameterName, IList<string> parameterValues)
		{
			// Notify each listener of the resolved parameter
			if (ShouldIgnoreEvent()) { return; }
			foreach (IListenRequestLifecycle listener in _lifecycleListeners)
			{
				listener.OnParameterResolved(request, parameterName, parameterValues);
			}
		}

		public void OnBodyInputReceived(RequestContext request, List<BodyParsingInput> inputList)
		{
			if (ShouldIgnoreEvent()) { return; }
			for (int inputNum = 0; inputNum < inputList.Count; inputNum++)
			{
				BodyParsingInput bodyParsingInput = inputList[inputNum];

				for (int listenerNum = 0; listenerNum < _lifecycleListeners.Count; listenerNum++)
				{
					_lifecycleListeners[listenerNum].OnBodyInputReceived(request, bodyParsingInput);
				}
			}
		}

		public void OnDatabaseQueryIssued(DatabaseType type, string query)
		{
			if (ShouldIgnoreEvent()) { return; }
			// Notify the AttackRule
			if (string.IsNullOrEmpty(query)) { return; }

			_sqlInjectionRule?.OnDatabaseQueryIssued(type, query);
		}

		public void OnCommandExecuted(string fileName, string arguments)
		{
			if (ShouldIgnoreEvent()) { return; }
			Logging.LogVerbose($"{nameof(RaspManager)}.{nameof(OnCommandExecuted)}: {fileName}, {arguments}. CurrentContext: {CurrentContext}, _cmdInjectionRule: {_cmdInjectionRule}");
			// Notify the AttackRule
			if (string.IsNullOrEmpty(fileName) && string.IsNullOrEmpty(arguments)) { return; }
			_cmdInjectionRule?.OnCommandExecuted(_requestContext?.Current, fileName, arguments);
		}

		public void OnFileHandleOpened(string filePath)
		{
			if (ShouldIgnoreEvent()) { return; }
			if (_pathTraversalRule == null) { return; }
			if (string.IsNullOrEmpty(filePath)) { return; }

			_pathTraversalRule?.OnFileOpened(filePath);
		}

		private bool ShouldIgnoreEvent()
		{
			return _disabled || CurrentContext == null || CurrentContext.IsWhitelisted;
		}


		public void OnXmlRead(object thisObject)
		{
			if (ShouldIgnoreEvent()) { return; }
			_xxeRule?.OnXmlRead(thisObject);
		}

		public void OnDtdParseStart(object thisObject, object[] paramArray)
		{
			if (ShouldIgnoreEvent()) { return; }
			_xxeRule?.OnDtdParseStart(thisObject, paramArray);
		}

		public void OnDtdParseStartClr2(object thisObject, object[] paramArray)
		{
			if (ShouldIgnoreEvent()) { return; }
			_xxeRule?.OnDtdParseStartClr2(thisObject, paramArray);
		}


		public void OnDtdParseEnd(object thisObject, object[] paramArray, object retObject, bool isAsync)
		{
			if (ShouldIgnoreEvent()) { return; }
			_xxeRule?.OnDtdParseEnd(thisObject, paramArray, retObject, isAsync);
		}

		public void OnDeserializing(string typeName, string deserializerName)
		{
			if (ShouldIgnoreEvent()) { return;}
			_untrustedDeserializationRule?.OnDeserializing(typeName, deserializerName);
		}

		public bool NeedsToAnalyzeFullResponses()
		{
			// Only analyze the requests if the XSS rule is present. 
			return _reflectedXssRule != null;
		}

		#endregion

		#region IP List Utilities

		/// <summary>
		/// Determines if the context is on our whitelist, and thus should never
		/// trigger a defend event.
		/// </summary>
		/// <param name="currentContext"></param>
		/// <returns></returns>
		private bool IsWhitelisted(RaspContext currentContext)
		{
			if (_ipWhiteList == null || _ipWhiteList.Length == 0) { return false; }
			string remoteIp = currentContext.RemoteIp;
			string xForwardedForIp = currentContext.XForwardedForIp;

			for (int i = 0; i < _ipWhiteList.Length; i++)
			{
				IpBlocklistEntry whiteListEntry = _ipWhiteList[i];
				if (!string.IsNullOrEmpty(remoteIp) &&
					IPUtil.IpAddressMatchesBlocklistEntry(remoteIp, whiteListEntry))
				{
					return true;
				}

				if (!string.IsNullOrEmpty(xForwardedForIp) &&
					IPUtil.IpAddressMatchesBlocklistEntry(xForwardedForIp, whiteListEntry))
				{
					return true;
				}
			}

			return false;
		}

		#endregion
	}
}
