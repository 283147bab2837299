/*
 * Request lifecycle listener that hands virtual patch checks to a VirtualPatchManager it creates
 * and owns. Configure loads the application's virtual patches, or passes null when there are no
 * app settings. At request start, headers and then the URL are evaluated, each only when patches
 * of that kind exist. Each resolved parameter is checked against parameter patches. Both request
 * hooks call EnsureVirtualPatchProgress before evaluating anything. The searcher, body, file
 * upload and request-end hooks do nothing.
 */
using System.Collections.Generic;
using LanlaTra.Protect.VirtualPatches;
using LanlaTra.Sensors;
using LanlaTra.Sensors.BodyParsing;
using LanlaTra.Sensors.Loggers.Protect;
using LanlaTra.Sensors.Model;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect;

namespace LanlaTra.Protect.RequestLifecycleListeners
{
    public class VirtualPatchListener : IListenRequestLifecycle
    {
        private readonly VirtualPatchManager virtualPatchManager;

        public VirtualPatchListener(IRequestContext requestContext, IProtectSampleRecorder sampleRecorder,
                                    IProtectLogsManager protectLogs)
        {
            virtualPatchManager = new VirtualPatchManager(sampleRecorder, protectLogs);
        }

        public void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings)
        {
            // A null appSettings passes null to the manager instead of throwing.
            virtualPatchManager.SetVirtualPatches(appSettings != null ? appSettings.VirtualPatches : null);
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings) { }

        public void OnRequestStart(RequestContext request)
        {
            virtualPatchManager.EnsureVirtualPatchProgress(request);
            // Header evaluation is skipped when no header patches are configured, so requests
            // without such patches do no extra work.
            if (virtualPatchManager.HasHeaderVirtualPatches)
            {
                virtualPatchManager.EvaluateHeaders(request);
            }

            if (virtualPatchManager.HasUrlVirtualPatches)
            {
                virtualPatchManager.EvaluateUrl(request);
            }
        }

        public void OnParameterResolved(RequestContext request, string parameterName, IList<string> parameterValues)
        {
            virtualPatchManager.EnsureVirtualPatchProgress(request);
            if (virtualPatchManager.HasParameterVirtualPatches)
            {
                // The parameter's name and all its values are passed together, so one evaluation
                // covers every value of a repeated parameter.
                virtualPatchManager.EvaluateParameter(request, parameterName, parameterValues);
            }
        }

        public void OnRequestEnd(RequestContext request, ResponseDefinition response) { }

        public void OnBodyInputReceived(RequestContext request, BodyParsingInput input) { }

        public void OnFileUploadResolved(RequestContext context, string fileName) { }
    }
}
