/*
 * Plugs the agent into the ASP.NET pipeline as an IHttpModule. Init builds the shared host once,
 * creates a TelrarioModuleInstance and hooks three events: BeginRequest, PostMapRequestHandler and
 * one request-end event. BeginRequest opens a log correlation scope and stores a fresh
 * ResponseAnalysisHandler in a field. PostMapRequestHandler labels the platform, and request end
 * calls PreSendContent on that handler before disposing the scope. The static
 * GenerateResponseHeaders feeds header name/value pairs into the same handler and then completes
 * them.
 */
using System;
using System.Reflection;
using System.Security.Permissions;
using System.Web;
using Autofac;
using DalteNo.Configurations;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using DalteNo.Logs;
using LanlaTra.Product.Protect;
using LanlaTraNetFramework.Logs;
using LanlaTraNetFramework.WebModule;
using NLog;

namespace LanlaTra.AspNet.WebModule
{
	using System.Collections;
	
	public abstract class BaseTelrarioResponseModule : IHttpModule, IDisposable
	{
		/// <summary>
		/// Resolved by reflection from the first non-null header object seen, then reused for every
		/// later call; being static, they are shared by all module instances.
		/// </summary>
		private static PropertyInfo headerNameProperty;
		private static PropertyInfo headerValueProperty;
		/// <summary>
		/// Opened in BeginRequest and disposed at request end, so the two events bracket one
		/// request's log correlation.
		/// </summary>
		private IDisposable correlationScope;

		private TelrarioModuleInstance _instance;

		private IConfiguration _config;

		private bool _routeCoverageEnabled;

		private ResponseAnalysisHandler _responseAnalysisHandler;

		/// <summary>
		/// Passed to TelrarioHostBuilder.InitializeOnce as the container setup callback.
		/// </summary>
		protected abstract void Configure(ContainerBuilder builder);

		public void Init(HttpApplication context)
		{
			// On failure the message goes to EventLogger, no events are hooked, _instance stays
			// null and the module does nothing.
			var initResult = TelrarioHostBuilder.InitializeOnce<JalsaTixHost>(Configure, message => new EventLogger().LogEvent(LoggingLevel.Error, message));
			if (initResult.Success)
			{
				_instance = initResult.Host.CreateInstance();
				_config = _instance.Config;
				HookEvents(context);

				_config.ConfigChanged += ConfigChanged;
				// Route coverage counts only when assess and route coverage are both enabled;
				// ConfigChanged recomputes it the same way.
				_routeCoverageEnabled = _config.GetBoolValue("assess.enable") && _config.GetBoolValue("agent.route_coverage.enable");
			}
		}

		[EnvironmentPermission(SecurityAction.LinkDemand, Unrestricted = true)]
		// ReSharper disable once RedundantNameQualifier
		protected void HookEvents(System.Web.HttpApplication context)
		{
			// When ShouldIgnoreApplication is set, nothing is hooked, so none of this module's
			// request handlers ever run.
			if (!_instance.SensorState.ShouldIgnoreApplication)
			{
				Logging.LogDebug("Hooking request Begin/End.");

				context.BeginRequest += Context_BeginRequest;

				context.PostMapRequestHandler += Context_PostMapRequestHandler;

				// REMEMBER: Additional events derived from this should be hooked in as low-level as possible, 
				// so other events don't appear before them in our recorded finding events.

				// The Response.Output.Write hook and Context.EndRequest use the same call. 
				// Can't tell them apart any other way.

				if (!_instance.Config.GetBoolValue("agent.dotnet.restore_error_handling_after_sending_headers_behavior"))
				{
					// By default the end hook is attached to PreSendRequestContent; the config
					// flag attaches it to EndRequest instead. Only one of the two is attached, so
					// Context_RequestEnd runs from a single event.
					context.PreSendRequestContent += Context_RequestEnd;
				}
				else
				{
					context.EndRequest += Context_RequestEnd;
					Logging.LogInfo(new LogMessageGenerator(
						() => "Workaround 'restore_error_handling_after_sending_headers_behavior' is now enabled."));
				}
			}
		}

		private void Context_BeginRequest(object sender, EventArgs evt)
		{
			// Created before any other work so that log lines from the rest of the request share
			// one correlation.
			correlationScope = LoggingContext.CreateCorrelationScope();
			Context_BeginRequest_Impl(sender, evt);
		}

		private void Context_BeginRequest_Impl(object sender, EventArgs evt)
		{
			var tempContext = ((HttpApplication)sender).Context;

			var assessEnabled = _instance.Config.GetBoolValue("assess.enable");
			var protectEnabled = _instance.Config.GetBoolValue("protect.enable");

			try
			{
				// Built from the assess context and the assess flag, and disposed when the try
				// block exits, including on exceptions.
				using var s = new ScopeHelper(_instance.AssessContext, assessEnabled);

				_instance.ActivityTracker.RecordRequestStart();
				
				// Replaces any handler left from an earlier request; the end and header methods
				// use whatever this field holds when they run.
				_responseAnalysisHandler = _instance.CreateResponseAnalysisHandler();
				var assessSetupResult = _responseAnalysisHandler.BeginRequest(
					tempContext,
					_instance.SensorsEnvironment.AppInfo.AppName,
					_instance.AssessContext);
				
				if (assessSetupResult.ShouldAnalyzeRequest)
				{
					if (_instance.ShouldReportVulnerabilitiesViaHeader)
					{
						// With output buffered, response headers are not sent as soon as the page
						// begins writing.
						tempContext.Response.BufferOutput = true;
					}

					if (protectEnabled)
					{
						_instance.ProtectManager.OnRequestStart(new ProtectInfo(_instance.RequestContext.Current, _instance.RequestContext.RequestActivity, _instance.RequestContext.ProtectContext));
					}
				}
			}
			catch (AttackBlockedException)
			{
				// AttackBlockedException is logged at debug level and rethrown to ASP.NET. Every
				// other exception is logged and swallowed, so it does not fail the request.
				Logging.LogDebug(new LogMessageGenerator(() => "An attack blocked exception was throw while executing the BeginRequest hook. This is informative only, no action is required."));
				throw;
			}
			catch (Exception ex)
			{
				Logging.LogError($"Unhandled exception in Context_BeginRequest - {ex}");
			}
		}

		private void Context_PostMapRequestHandler (object sender, EventArgs evt)
		{
			// The conversion of the handler from an IHttpHandler to a Page type happens after
			// BeginRequest, so we need to hook in here to make that information available to
			// any findings.

			var currentHandler = ((HttpApplication)sender).Context.CurrentHandler;
			// Runs after handler mapping, so CurrentHandler is the concrete type that
			// AspNetPlatform matches on.
			AspNetPlatform.SetBasedOnRequestHandler(currentHandler, _instance.RequestContext, _routeCoverageEnabled);
		}

		private void Context_RequestEnd(object sender, EventArgs evt)
		{
			try
			{
				Context_RequestEnd_Impl(sender, evt);
			}
			finally
			{
				// Disposal sits in finally so the scope ends even when the implementation rethrows
				// AttackBlockedException.
				correlationScope?.Dispose();
			}
		}

		private void Context_RequestEnd_Impl(object sender, EventArgs evt)
		{
			try
			{
				var assessEnabled = _instance.Config.GetBoolValue("assess.enable");
				var application = (HttpApplication)sender;

				using var s = new ScopeHelper(_instance.AssessContext, assessEnabled);

				// If no handler was created for this module, response analysis is skipped.
				_responseAnalysisHandler?.PreSendContent(application.Context);
			}
			catch (AttackBlockedException)
			{
				throw;
			}
			catch (Exception ex)
			{
				Logging.LogError($"Unhandled exception in context_RequestEnd - {ex}");
			}
		}

		public static void GenerateResponseHeaders(
			ArrayList arrayList,
			HttpContext context,
			BaseTelrarioResponseModule responseMod,
			IConfiguration config)
		{
			var assessEnabled = config.GetBoolValue("assess.enable");

			// Items are untyped. For each non-null item, Name and Value are read reflectively and
			// cast with "as", so a non-string value arrives as null.
			foreach (var cpmHeader in arrayList)
			{
				if (cpmHeader != null)
				{
					if (headerNameProperty == null)
					{
						var headerType = cpmHeader.GetType();
						headerNameProperty = headerType.GetProperty("Name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
						headerValueProperty = headerType.GetProperty("Value", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
					}

					if (headerNameProperty != null && headerValueProperty != null)
					{
						var headerName = headerNameProperty.GetValue(cpmHeader, null) as string;
						var headerValue = headerValueProperty.GetValue(cpmHeader, null) as string;

						responseMod.AddCpmHeader(headerName, headerValue);
					}
				}
			}

			// Completion is signalled after the loop even when the list is empty or the properties
			// could not be found.
			responseMod.SendHeadersIfReady(context, assessEnabled);
		}

		private void AddCpmHeader(string name, string value)
		{
			Logging.LogVerbose(new LogMessageGenerator(() => "BaseTelrarioResponseModule.AddCpmHeader: - " + name + ": " + value));

			// Without a handler the header is only logged, not kept.
			_responseAnalysisHandler?.CpmHeaders_Add(name, value);
		}

		private void SendHeadersIfReady(HttpContext tempContext, bool assessEnabled)
		{
			using var s = new ScopeHelper(_instance.AssessContext, assessEnabled);

			Logging.LogVerbose(new LogMessageGenerator(() => "BaseTelrarioResponseModule.SendHeadersIfReady - " + tempContext.Request.PhysicalApplicationPath));
			_responseAnalysisHandler?.CpmHeaders_Complete();
		}

		public void Dispose()
		{
			// This dispose method is a stub
			// Leave it here for future reference or alteration
		}

		private void ConfigChanged(object? sender, ConfigValuesChangedEventArgs e)
		{
			// Only a change to one of these two keys triggers recomputation.
			if (e.ChangedContainsAny("assess.enable", "agent.route_coverage.enable"))
			{
				_routeCoverageEnabled = _config.GetBoolValue("assess.enable") && _config.GetBoolValue("agent.route_coverage.enable");
			}
		}
	}
}
