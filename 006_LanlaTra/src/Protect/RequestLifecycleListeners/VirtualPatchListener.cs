/*
 * Adapts VirtualPatchManager to the request lifecycle listener interface. Configure hands it the
 * app's virtual patches, or null when no app settings arrive. At request start, header patches are
 * evaluated and then URL patches, and each resolved parameter evaluates parameter patches.
 * EnsureVirtualPatchProgress is called first on each of these events, and the remaining events do
 * nothing.
 */
using System.Collections.Generic;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Protect.VirtualPatches;
using LanlaTra.Sensors;
using LanlaTra.Sensors.BodyParsing;
using LanlaTra.Sensors.Loggers.Protect;
using LanlaTra.Sensors.Model;
using static DalteNo.Logs.Logging;
using LanlaTra.Product.Protect;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Product.Shared.BodyParsing;
using LanlaTraNetFramework.Sensors;
using ProtectSearcherSettings = DalteNo.TeamServerMessages.Protect.ProtectSearcherSettings;

namespace LanlaTra.Protect.RequestLifecycleListeners
{
	public class VirtualPatchListener : IListenRequestLifecycle
	{
		private readonly VirtualPatchManager _manager;

		public VirtualPatchListener(IRequestContext requestContext, IProtectSampleRecorder sampleRecorder, IProtectLogsManager protectLogs)
		{
			_manager = new VirtualPatchManager(sampleRecorder, protectLogs);
		}

		public void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings)
		{
			// The null-conditional passes null when appSettings is null, leaving SetVirtualPatches
			// to handle that case.
			_manager.SetVirtualPatches(appSettings?.VirtualPatches);
		}

		public void ConfigureSearchers(ProtectSearcherSettings searcherSettings) { }

		public void OnRequestStart(RequestContext request)
		{
			_manager.EnsureVirtualPatchProgress(request);

			// Each category is evaluated only when its Has flag is true, and headers are always
			// evaluated before the URL.
			if (_manager.HasHeaderVirtualPatches)
			{
				_manager.EvaluateHeaders(request);
			}

			if (_manager.HasUrlVirtualPatches)
			{
				_manager.EvaluateUrl(request);
			}
		}

		public void OnParameterResolved(RequestContext request, string parameterName, IList<string> parameterValues)
		{
			_manager.EnsureVirtualPatchProgress(request);

			// Parameter patches are evaluated once per resolved parameter, receiving all of that
			// parameter's values together.
			if (_manager.HasParameterVirtualPatches)
			{
				_manager.EvaluateParameter(request, parameterName, parameterValues);
			}
		}

		#region Unused events

		public void OnRequestEnd(RequestContext request, ResponseDefinition response) { }

		public void OnBodyInputReceived(RequestContext request, BodyParsingInput input) { }

		public void OnFileUploadResolved(RequestContext context, string fileName) { }

		#endregion Unused events
	}
}
