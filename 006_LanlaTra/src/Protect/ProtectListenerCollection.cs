/*
 * Fans each request lifecycle event and configuration call out to a fixed set of four listeners,
 * which handle attacks, bot blocking, IP blacklisting and virtual patches. It implements the same
 * interface as its members, so callers treat the group as a single listener. The listeners are
 * built once in the constructor, and events reach them in that order.
 */
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Exclusions;
using LanlaTra.Protect.RequestLifecycleListeners;
using LanlaTra.Sensors;
using LanlaTra.Sensors.BodyParsing;
using LanlaTra.Sensors.Loggers.Protect;
using LanlaTra.Sensors.Model;
using LanlaTra.Utilities;

namespace LanlaTra.Protect
{
	public class ProtectListenerCollection : IListenRequestLifecycle
	{
		private readonly List<IListenRequestLifecycle> _listeners;

		public ProtectListenerCollection(
			IConfiguration config,
			IRequestContext requestContext,
			IProtectSampleRecorder sampleRecorder,
			IProtectLogsManager protectLogs,
			ProtectRuleCollection rules,
			IExclusionManager exclusionManager,
			IAnalysisCache analysisCache,
			IHttpUtility httpUtility,
			IStackTraceProvider stackTraceProvider)
		{
			// Each listener receives only the dependencies it takes; only the attack listener
			// receives the rules, exclusions, analysis cache, HTTP utility and stack trace
			// provider.
			_listeners = new List<IListenRequestLifecycle>
			{
				new AttackListener(config,
					rules,
					requestContext,
					sampleRecorder,
					protectLogs,
					exclusionManager,
					analysisCache,
					httpUtility,
					stackTraceProvider),

				new BotBlockingListener(
					config,
					requestContext,
					sampleRecorder,
					protectLogs),

				new IPBlacklistListener(
					sampleRecorder,
					protectLogs),

				new VirtualPatchListener(
					requestContext,
					sampleRecorder,
					protectLogs),
			};
		}

		public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
		{
			// No listener call is wrapped in a try, so an exception from one skips the listeners
			// after it in the list.
			for (int i = 0; i < _listeners.Count; i++)
			{
				_listeners[i].ConfigureSearchers(searcherSettings);
			}
		}

		public void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings)
		{
			for (int i = 0; i < _listeners.Count; i++)
			{
				_listeners[i].Configure(protectSettings, appSettings);
			}
		}

		/// <summary>
		/// A listener later in the list sees the request only after the earlier listeners have
		/// processed it.
		/// </summary>
		public void OnRequestStart(RequestContext request)
		{
			for (int i = 0; i < _listeners.Count; i++)
			{
				_listeners[i].OnRequestStart(request);
			}
		}

		public void OnRequestEnd(RequestContext request, ResponseDefinition response)
		{
			for (int i = 0; i < _listeners.Count; i++)
			{
				_listeners[i].OnRequestEnd(request, response);
			}
		}

		public void OnParameterResolved(RequestContext request, string parameterName, IList<string> parameterValues)
		{
			for (int i = 0; i < _listeners.Count; i++)
			{
				_listeners[i].OnParameterResolved(request, parameterName, parameterValues);
			}
		}

		public void OnBodyInputReceived(RequestContext request, BodyParsingInput input)
		{
			for (int i = 0; i < _listeners.Count; i++)
			{
				_listeners[i].OnBodyInputReceived(request, input);
			}
		}

		public void OnFileUploadResolved(RequestContext context, string fileName)
		{
			for (int i = 0; i < _listeners.Count; i++)
			{
				_listeners[i].OnFileUploadResolved(context, fileName);
			}
		}
	}
}
