using System.Collections.Generic;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using NLog;
using LanlaTra.Exclusions;

namespace LanlaTra.Protect.Rules.MethodTampering
{
	/// <summary>
	/// Flags HTTP methods missing from the list below. In blocking mode the request is stopped at
	/// its start; otherwise the decision waits until the response status is known.
	/// </summary>
	public class MethodTamperingProtectRule : IRequestListeningProtectRule, IConfigurableProtectRule
	{
		/// <summary>
		/// Defines a list of RFC standard methods used to determine if used method is method tampering or not.
		/// </summary>
		private static readonly List<string> _normalMethods = new List<string>()
		{
			"ACL", "BASELINE-CONTROL", "CHECKIN", "CHECKOUT", "CONNECT", "COPY", "DELETE",
			"GET", "HEAD", "LABEL", "LOCK", "MERGE", "MKACTIVITY", "MKCALENDAR", "MKCOL",
			"MKWORKSPACE", "MOVE", "OPTIONS", "ORDERPATCH", "PATCH", "POST", "PROPFIND",
			"PROPPATCH", "PUT", "REPORT", "SEARCH", "TRACE", "UNCHECKOUT", "UNLOCK", "UPDATE",
			"VERSION-CONTROL"
		};

		private readonly IRequestContext _requestContext;
		private readonly IProtectSampleRecorder _sampleRecorder;
		private readonly IExclusionManager _exclusionManager;
		private readonly IStackTraceProvider _stackTraceProvider;
		private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;

		public MethodTamperingProtectRule(IRequestContext requestContext, IProtectSampleRecorder sampleRecorder, IExclusionManager exclusionManager, IStackTraceProvider stackTraceProvider, IProtectRuleModeEvaluator ruleModeEvaluator)
		{
			_requestContext = requestContext;
			_sampleRecorder = sampleRecorder;
			_exclusionManager = exclusionManager;
			_stackTraceProvider = stackTraceProvider;
			_ruleModeEvaluator = ruleModeEvaluator;
			Mode = ProtectionMode.Off;
		}

		/// <summary>
		/// Returns the id associated with this rule
		/// </summary>
		public string Id => "method-tampering";

		public ProtectionMode Mode { get; private set; }

		public void Configure(IConfiguration config, AppCreationSettings appSettings)
		{

			Mode = _ruleModeEvaluator.GetMode(config, "protect.rules.method-tampering.mode", Id);
		}

		/// <summary>
		/// Notifies this rule a new request was opened.
		/// While tracking we notify the rule at the
		/// beginning of the http request
		/// </summary>
		/// <param name="request">The request context</param>
		public void OnRequestStart(RequestContext request)
		{
			if (Mode == ProtectionMode.Off)
				return;

			// This is called to check whether we need to observe the method name used by this request.
			if (IsMethodTampering(request))
			{
				bool shouldBlock = ProtectHelper.IsInBlockingMode(this);

				Logging.LogVerbose(() => string.Format("{0}.{1}. Should Block: {2}.", nameof(MethodTamperingProtectRule), nameof(OnRequestStart), shouldBlock));

				var input = new UserInputDTM()
				{
					Value = request.Method,
					Type = UserInputType.METHOD_TAMPERING,
				};

				RequestContext currentRequest = _requestContext.Current;
				// Only blocking mode reports at request start; monitoring mode defers reporting to
				// OnRequestEnd.
				if (shouldBlock)
				{
					// If this cant generate a stack dont do anything since it cant pass the exclusion.
					var stack = _stackTraceProvider.GenerateProtectStackTrace();

					// An excluded stack returns without reporting and without saving the input, so
					// OnRequestEnd will not report it either.
					if (_exclusionManager.HasCodeExclusions(Exclusions.ExclusionMode.Protect) &&
						_exclusionManager.IsCodeExclusion(Exclusions.ExclusionMode.Protect, Id, stack)
					)
						return;
					
					var attackDetails = new MethodTamperingDetailsDTM()
					{
						Method = request.Method
					};


					ReportAttack(currentRequest, true, attackDetails, stack, input);
					throw new AttackBlockedException("HTTP Method Tampering detected");
				}

				// Save the input for later when its known if it is really attck
				// if the response is a 405 or a 501 it is not an attack.
				currentRequest?.ProtectContext?.SaveInput(Id, input, new List<string>());
			}
		}


		/// <summary>
		/// Notifies this rule the current request is done and the validation process
		/// should be started and the request closed
		/// </summary>
		/// <param name="request">The request to validate</param>
		/// <param name="response">The result of the request after being processed</param>
		public void OnRequestEnd(RequestContext request, ResponseDefinition response)
		{
			if (Mode == ProtectionMode.Off)
				return;

			RequestContext currentRequest = _requestContext.Current;
			// The saved input is read from the current context, not from the request argument.
			List<UserInputDTM> inputs = currentRequest?.ProtectContext?.GetInputs(Id);

			if (inputs == null || inputs.Count == 0)
				return;

			UserInputDTM input = inputs.Find(delegate (UserInputDTM i)
			{
				return i.Type == UserInputType.METHOD_TAMPERING;
			});

			// A 405 or 501 response means the server rejected the method, so no attack is
			// reported. Every other status is reported as Exploited.
			if (input != null && response.StatusCode != 405 && response.StatusCode != 501)
			{
				var attackDetails = new MethodTamperingDetailsDTM()
				{
					Method = request.Method,
					ResponseCode = response.StatusCode
				};

				// We need the stack trace even if this is not being blocked
				var stack = _stackTraceProvider.GenerateProtectStackTrace();
				ReportAttack(currentRequest, false, attackDetails, stack, input);
			}
		}

		/// <summary>
		/// Determines whether the request uses a non-standard HTTP method.
		/// </summary>
		/// <param name="request">The request to observe for method tampering</param>
		public static bool IsMethodTampering(RequestContext request)
		{
			// This rule checks if the method being used does not fall into the list of standard methods.
			if (request.Method != null && !IsStandardMethod(request.Method) && !request.IsStaticRequest())
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Reports that this rule has detected an attack so that the TeamServer is made aware
		/// </summary>
		/// <param name="context">The request context</param>
		/// <param name="shouldBlock">Determines if this call actually blocks the request from being processed</param>
		/// <param name="attackDetails">Details specific to this rule that is to be reported</param>
		/// <param name="stack">Stack trace of where this rule was detected</param>
		/// <param name="userInput">The user input associated with this attack</param>
		void ReportAttack(RequestContext context, bool shouldBlock, MethodTamperingDetailsDTM attackDetails, List<ProtectionRuleSampleStackTraceElement> stack, UserInputDTM userInput)
		{

			var sample = new ProtectRuleSampleDTM
			{
				Details = new Newtonsoft.Json.Linq.JRaw(JsonUtil.SerializeObject(attackDetails)),
				Blocked = shouldBlock,
				Stack = stack,
				Input = userInput,
				Timestamp = new ProtectRuleSampleTimestamp(userInput.Time)
			};

			RuleAttackResult result = shouldBlock ? RuleAttackResult.Blocked : RuleAttackResult.Exploited;
			_sampleRecorder.RecordSample(context, Id, sample, result, true);
		}

		/// <summary>
		/// Returns if the given method is a "standard" HTTP method. This will not return
		/// every HTTP method, but will return all typical methods that are expected to be used and is
		/// just used to check if this is the result of method tampering.
		/// </summary>
		/// <param name="method">The method to check</param>
		/// <returns>Whether the given method is an HTTP method that is "standard"</returns>
		private static bool IsStandardMethod(string method)
		{
			return _normalMethods.Contains(method);
		}
	}
}
