/*
 * Connects the agent to the ASP.NET request pipeline as an HTTP module. Init gets a shared host,
 * which is built only on the first call, and takes a per-module instance from it. It then attaches
 * request events, so Init must finish before any event fires. Each BeginRequest creates a fresh
 * response analysis handler and stores it in a field. The request-end handler and
 * GenerateResponseHeaders later feed that same handler. Protect and CSRF events are attached only
 * when protect was enabled at hook time, and a config listener keeps the route-coverage flag
 * current.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Security.Permissions;
using System.Web;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra;
using LanlaTra.ApplicationActivity;
using LanlaTra.Assess;
using LanlaTra.BackgroundJobs;
using LanlaTra.Protect;
using LanlaTra.Protect.Rules.Csrf;
using LanlaTra.Sensors.Model;
using LanlaTraNetFramework.Sensors;
using LanlaTraNetFramework.Sensors.DataFlow.Protect;
using LanlaTraNetFramework.WebModule.Filters;
using DryIoc;

namespace LanlaTraNetFramework.WebModule
{
	/// <summary>
	/// HttpModule class for analysis, hook the BeginRequest and EndRequest, to preocess with Http request/response.
	/// </summary>
	public abstract class BaseTelrarioResponseModule : IHttpModule, IDisposable
	{
		/// <summary>
		/// Used in the shown code only to label the debug message logged when events are hooked.
		/// </summary>
		public enum ClrType
		{
			Clr2,
			Clr4
		}

		/// <summary>
		/// Static reflection cache shared by every module instance, filled on first use in
		/// GenerateResponseHeaders from the type of the first non-null header entry.
		/// </summary>
		private static PropertyInfo _keyProperty;

		private static PropertyInfo _valueProperty;

		private readonly ClrType _clrType;

		/// <summary>
		/// Set in Init before HookEvents runs. Every event handler reads config and agent context
		/// through it.
		/// </summary>
		private TelrarioModuleInstance _mod;

		private IConfiguration _config;

		/// <summary>
		/// True only when assess.enable is false and agent.route_coverage.enable is true. It is
		/// recomputed whenever either key changes.
		/// </summary>
		private bool _assessEnabledAndUriShouldBeIgnored;

		/// <summary>
		/// Replaced at every BeginRequest, so request-end and header calls on this module instance
		/// act on the handler of its most recent request.
		/// </summary>
		private ResponseAnalysisHandler _responseAnalysisHandler;
		/// <summary>
		/// Created only when protect.enable is true during HookEvents. Otherwise it stays null.
		/// </summary>
		private CsrfHelper _csrfHelper;

		protected BaseTelrarioResponseModule(ClrType clrType) => _clrType = clrType;

		protected abstract void Configure(IContainer container);

		public void Init(HttpApplication context)
		{
			// Only perform init once per application startup.
			var outcome = TelrarioHostBuilder.InitializeOnce<JalsaTixHost>(Configure);
			_mod = outcome.Host.CreateInstance();
			_config = _mod.Config;
			// HookEvents reads _mod, so the instance must be created first.
			HookEvents(context);

			_config.ConfigChanged += SensorsConfig_ConfigChanged;

			// For example, assess off and route coverage on gives true. Any other combination
			// gives false.
			_assessEnabledAndUriShouldBeIgnored = !_config.GetBoolValue("assess.enable") &&
			                                      _config.GetBoolValue("agent.route_coverage.enable");
		}

		[EnvironmentPermission(SecurityAction.LinkDemand, Unrestricted = true)]
		protected void HookEvents(HttpApplication context)
		{
			// When the application is ignored, no pipeline events or domain-unload handler are
			// attached.
			if (_mod.SensorState.ShouldIgnoreApplication)
			{
				return;
			}

			Logging.LogDebug(() => @"Hooking request Begin/End for " + _clrType + @" instrumentation/monitor mode.");
			context.BeginRequest += Context_BeginRequest;
			context.PostMapRequestHandler += Context_PostMapRequestHandler;

			// Exactly one of EndRequest or PreSendRequestContent runs the request-end analysis,
			// chosen by this setting at hook time.
			var applyWorkaround = _mod.Config.GetBoolValue("agent.dotnet.restore_error_handling_after_sending_headers_behavior");
			if (applyWorkaround)
			{
				Logging.LogInfo(() => "Workaround 'restore_error_handling_after_sending_headers_behavior' is now enabled.");
				context.EndRequest += Context_RequestEnd;
			}
			else
			{
				context.PreSendRequestContent += Context_RequestEnd;
			}

			// Protect events are decided once here. Turning protect.enable on or off later does
			// not add or remove them.
			if (_mod.Config.GetBoolValue("protect.enable"))
			{
				context.PreRequestHandlerExecute += app_PreRequestHandlerExecute;
				context.AcquireRequestState += app_AcquireRequestState;
				_csrfHelper = _mod.CreateCsrfHelper();
			}

			AppDomain.CurrentDomain.DomainUnload += CurrentDomain_DomainUnload;
		}

		// ReSharper disable once UnusedParameter.Local
		private void Context_BeginRequest(object sender, EventArgs e)
		{
			var context = ((HttpApplication)sender).Context;
			// Both settings are read on every request, so configuration changes apply from the
			// next request.
			var assessOn = _mod.Config.GetBoolValue("assess.enable");
			var protectOn = _mod.Config.GetBoolValue("protect.enable");
			try
			{
				using (new ScopeHelper(_mod.Context.Assess, assessOn))
				{
					// this updates activity tracking, does not duplicate
					_mod.ActivityTracker.RecordRequestStart();
					// A new handler is made per request and overwrites the previous one.
					_responseAnalysisHandler = _mod.CreateResponseAnalysisHandler();
					var responseHandlerDecision = _responseAnalysisHandler.BeginRequest(context, _mod.SensorState.Application.RealAppName, _mod.Context.Assess);
					var requestContext = _mod.Context.Request.Current;
					// The CSRF handler is optional. The null-conditionals skip it when there is no
					// request context or CSRF context.
					var handler = (NetFrameworkCsrfRequestHandler)(requestContext?.CsrfContext?.CsrfRequestHandler);
					handler?.BeginRequest(context, responseHandlerDecision, _mod.Context.Assess);

					// Buffering and the protect start notice apply only to requests the handler
					// chose to analyze.
					if (responseHandlerDecision.ShouldAnalyzeRequest)
					{
						if (_mod.ShouldReportVulnerabilitiesViaHeader)
						{
							// Buffered output leaves response headers changeable until the body is
							// flushed, which is needed when findings are reported in a header.
							context.Response.BufferOutput = true;
						}
						if (protectOn)
						{
							_mod.ProtectManager.OnRequestStart(_mod.Context.Request.Current);
						}
					}
                }
			}
			catch (AttackBlockedException)
			{
				Logging.LogDebug(() => "An attack blocked exception was throw while executing the BeginRequest hook. This is informative only, no action is required.");
				// Expected, rethrow
				throw;
			}
			catch (Exception ex)
			{
				Logging.LogError($"Unhandled exception in Context_BeginRequest - {ex}");
			}
		}

		// ReSharper disable once UnusedParameter.Local
		private void Context_PostMapRequestHandler(object sender, EventArgs e)
		{
			var handler = ((HttpApplication)sender).Context.CurrentHandler;
			AspNetPlatform.SetBasedOnRequestHandler(handler, _mod.Context.Request, _assessEnabledAndUriShouldBeIgnored);
		}

		// Checks the pending block exception before user code is executed.
		// ReSharper disable once UnusedParameter.Local
		private void app_PreRequestHandlerExecute(object sender, EventArgs e)
		{
			var requestContext = _mod.Context.Request.Current;

			// An earlier protect check may have stored a block exception. Throwing it here stops
			// the request before the handler's code runs.
			var exception = requestContext?.ProtectContext?.PendingBlockException;
			if (exception != null)
			{
				Logging.LogVerbose(() => $"Detected pending block exception in PreRequestHandlerExecute: {requestContext.ProtectContext.PendingBlockException}");
				throw requestContext.ProtectContext.PendingBlockException;
			}
		}

		// ReSharper disable once UnusedParameter.Local
		private void app_AcquireRequestState(object sender, EventArgs e)
		{
			var handler = ((HttpApplication)sender).Context;
			var requestContext = _mod.Context.Request.Current;
			var csrfRequestHandler = (NetFrameworkCsrfRequestHandler)(requestContext?.CsrfContext?.CsrfRequestHandler);
			// The helper passed in is the one created once in HookEvents.
			csrfRequestHandler?.AcquireRequestState(handler, _mod.Context.Request.Current, _csrfHelper);
		}

		// ReSharper disable once UnusedParameter.Local
		private void Context_RequestEnd(object sender, EventArgs e)
		{
			try
			{
				var assessOn = _mod.Config.GetBoolValue("assess.enable");
				var context = (HttpApplication)sender;
				using (new ScopeHelper(_mod.Context.Assess, assessOn))
				{
					var localHelper = _responseAnalysisHandler;
					// The null-conditional skips the call when no BeginRequest has yet assigned a
					// handler.
					localHelper?.PreSendContent(context.Context);
                }
			}
			catch (AttackBlockedException)
			{
				// Expected, rethrow
				throw;
			}
			catch (Exception ex)
			{
				Logging.LogError($"Unhandled exception in context_RequestEnd - {ex}");
			}
		}

		/// <summary>
		/// Stops all background threads if the domain has been unloaded.
		/// </summary>
		private void CurrentDomain_DomainUnload(object sender, EventArgs e)
		{
			SensorBackgroundThread.StopThread();
		}

		/// <summary>
		/// Reads each entry's Name and Value by reflection and adds them to responseMod's current
		/// handler. It then marks the header set complete. Null entries are skipped, and completion
		/// is signalled even for an empty list.
		/// </summary>
		public static void GenerateResponseHeaders(ArrayList arrayList, HttpContext context, BaseTelrarioResponseModule responseMod, IConfiguration config)
		{
			var assessOn = config.GetBoolValue("assess.enable");
			foreach (var rawHeader in arrayList)
			{
				if (rawHeader == null)
				{
					continue;
				}

				// If Name is not found, the lookup is tried again on the next entry. Headers are
				// forwarded only when both properties were found.
				if (_keyProperty == null)
				{
					var headerType = rawHeader.GetType();
					_keyProperty = headerType.GetProperty("Name", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
					_valueProperty = headerType.GetProperty("Value", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
				}

				if (_keyProperty != null && _valueProperty != null)
				{
					var key = _keyProperty.GetValue(rawHeader, null) as string;
					var value = _valueProperty.GetValue(rawHeader, null) as string;
					// A non-string value becomes null through the as cast.
					responseMod.AddCpmHeader(key, value);
				}
			}
			responseMod.SendHeadersIfReady(context, assessOn);
		}

		private void AddCpmHeader(string key, string value)
		{
			Logging.LogVerbose(() => $"BaseTelrarioResponseModule.AddCpmHeader: - {key}: {value}");
			// The header is dropped when there is no current handler.
			_responseAnalysisHandler?.CpmHeaders_Add(key, value);
		}

		private void SendHeadersIfReady(HttpContext context, bool assessOn)
		{
			Logging.LogVerbose(() => $"BaseTelrarioResponseModule.SendHeadersIfReady - {context.Request.PhysicalApplicationPath}");
			using (new ScopeHelper(_mod.Context.Assess, assessOn))
			{
				_responseAnalysisHandler?.CpmHeaders_Complete();
			}
		}

		public void Dispose()
		{ }

		private void SensorsConfig_ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
		{
			// The flag is recomputed only when one of its two source keys is in the change set.
			if (e.ChangedContainsAny("assess.enable", "agent.route_coverage.enable"))
			{
				_assessEnabledAndUriShouldBeIgnored =
					!_config.GetBoolValue("assess.enable") &&
				    _config.GetBoolValue("agent.route_coverage.enable");
			}
		}
	}
}
