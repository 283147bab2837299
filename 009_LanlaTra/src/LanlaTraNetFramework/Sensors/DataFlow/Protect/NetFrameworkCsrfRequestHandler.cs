using System.Threading;
using System.Web;
using System.Web.SessionState;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using LanlaTra;
using LanlaTra.Protect;
using LanlaTra.Protect.Rules;
using LanlaTra.Protect.Rules.Csrf;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Loggers;
using LanlaTra.Sensors.Model;
using LanlaTraNetFramework.WebModule;
using NLog;
using CsrfContext = LanlaTra.Protect.Rules.Csrf.CsrfContext;
using static LanlaTraNetFramework.SensorsGlobals;

namespace LanlaTraNetFramework.Sensors.DataFlow.Protect
{
	/// <summary>
	/// Handle CSRF requests in .Net Framework (WebForms and MVC)
	/// </summary>
	public class NetFrameworkCsrfRequestHandler : ICsrfRequestHandler
	{
		private readonly IRequestContext requestContext;
		private readonly bool isCsrfActive;
		private readonly CsrfProtectRule csrfProtectRule;
		private readonly CsrfHelper csrfHelper;

		public NetFrameworkCsrfRequestHandler(IAgentContext agentContext,
			IProtectSampleRecorder sampleRecorder,
			IConfiguration config,
			CsrfHelper csrfHelper,
			IDataMaskingManager dataMaskingManager,
			IProtectRuleModeEvaluator ruleModeEvaluator)
		{
			requestContext = agentContext.Request;
			var isProtectEnabled = config.GetBoolValue("protect.enable");
			var csrfProtectionMode = ruleModeEvaluator.GetMode(config, "protect.rules.csrf.mode", "csrf");
			// Both the global protect switch and a non-OFF CSRF mode are required; otherwise every
			// handler method does nothing.
			isCsrfActive = isProtectEnabled && csrfProtectionMode != ProtectionMode.OFF;
			csrfProtectRule = new CsrfProtectRule(csrfProtectionMode, sampleRecorder, dataMaskingManager);
			this.csrfHelper = csrfHelper;
		}

		#region WebModule

		/// <summary>
		/// We take this opportunity to inject our CsrfFilter in the response stream, which
		/// will take care of parsing the response and abort whenever needed.
		/// </summary>
		public void BeginRequest(HttpContext httpContext, ResponseCaptureDecision captureDecision, IAssessContext assessContext)
		{
			// The filter is only installed when the response is being captured, since it parses
			// the response body.
			if (captureDecision.ShouldCreateResponseDef && isCsrfActive)
			{
				// The current filter is wrapped, not replaced, so earlier filters in the chain
				// still run.
				var filter = new CsrfFilter(httpContext.Response.Filter, requestContext.Current, httpContext.Response, csrfHelper, assessContext);
				httpContext.Response.Filter = filter;
			}
		}

		#endregion

		#region User input

		/// <summary>
		/// Check that all inputs available to the session are available.
		///
		/// This means we can be fairly confident of the protection
		/// outcome and run against it and return any gated outcome
		/// </summary>
		public void OnAllParametersRead(RequestContext requestContext)
		{
			if (isCsrfActive)
			{
				var csrfContext = requestContext.CsrfContext;

				// Validated is set before validating, so a second call for the same request skips
				// the rule.
				if (csrfContext.Validated)
				{
					return;
				}

				// note that we've seen the parameters
				csrfContext.ParametersRead = true;
				if (!CsrfHelper.IsFrameworkSupported(requestContext))
				{
					return;
				}

				if (!csrfContext.SessionRead)
				{
					return;
				}

				// ensure we only try to analyse it once
				csrfContext.Validated = true;

				csrfProtectRule.Validate(requestContext);
			}
		}

		#endregion

		#region Session

		/// <summary>
		/// Reads or creates the per-session token; without a session no token is stored and
		/// validation never runs from here.
		/// </summary>
		public void AcquireRequestState(HttpContext context, RequestContext requestContext, CsrfHelper csrfHelper)
		{
			if (isCsrfActive)
			{
				if (!CsrfHelper.IsFrameworkSupported(requestContext))
				{
					return;
				}
				if (context == null)
				{
					return;
				}
				if (context.Session == null)
				{
					return;
				}

				var session = context.Session;

				try
				{
					// Locking the session object serialises concurrent requests of one session, so
					// two of them cannot both create and store different tokens.
					Monitor.Enter(session);

					// check if we already have a token for this session
					var sessionToken = session["telrario.protect.csrf.token.name"];

					var hasToken = false;

					if (sessionToken is string asString)
					{
						// An empty string counts as no token and is replaced by a new one.
						if (!string.IsNullOrEmpty(asString))
						{
							// mark it for custom sessions
							hasToken = true;
							requestContext.CsrfContext.SessionToken = asString;
						}
						else
						{
							Logging.LogVerbose(() => "CSRF - the token was null or empty");
						}
					}
					else if (sessionToken != null)
					{
						// A non-string value under the token key is logged and then overwritten
						// with a fresh token.
						Logging.LogWarning(() => $"CSRF - the token was not a string, type: {sessionToken.GetType()}");
					}

					if (!hasToken)
					{
						// if not add to session
						var token = csrfHelper.GenerateCsrfToken();
						session.Add("telrario.protect.csrf.token.name", token);
						requestContext.CsrfContext.SessionToken = token;
					}

					var csrfContext = requestContext.CsrfContext;
					csrfContext.SessionRead = true;
					if (csrfContext.ParametersRead)
					{
						// we've already seen this request, so we can check it now
						csrfContext.Validated = true;

						csrfProtectRule.Validate(requestContext);
					}
				}
				finally
				{
					// IsEntered guards the release in case Monitor.Enter threw before taking the
					// lock.
					if (Monitor.IsEntered(session))
					{
						Monitor.Exit(session);
					}
				}
			}
		}

		#endregion
	}
}
