/*
 * Applies virtual patches across the request lifecycle by delegating to one VirtualPatchManager
 * built from the patch list. At request start it makes sure the request's DefendContext tracks
 * every patch, then checks headers and then the URL. Each resolved parameter repeats the tracking
 * step and then checks parameter conditions. When a patch fully matches, the manager throws
 * AttackBlockedException, and it passes out of these hooks unchanged.
 */
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using LanlaTra.Plugins.Rasp;
using LanlaTra.Plugins.Rasp.RequestLifecycleListeners;
using LanlaTra.Sensors.Rasp.VirtualPatches;
using System.Collections.Generic;
using LanlaTra.Sensors.BodyParsing;
using LanlaTra.Sensors.Loggers.Protect;

namespace LanlaTra.Sensors.Rasp.RequestLifecycleListeners
{
    public class VirtualPatchListener : IListenRequestLifecycle
    {
        private VirtualPatchManager _mgr = null;

        public VirtualPatchListener(IList<VirtualPatch> virtualPatches, IProtectLogsManager protectLogs)
        {
            _mgr = new VirtualPatchManager(virtualPatches, protectLogs);
        }

        public void OnRequestStart(RequestContext request)
        {
            // make sure the DefendContext has pending rules for all virtual patches
            _mgr.EnsureVirtualPatchProgress(request);

            // A whole kind of check is skipped when no patch has conditions of that kind.
            if (_mgr.HasHeaderVirtualPatches)
            {
                _mgr.EvaluateHeaders(request);
            }

            if (_mgr.HasUrlVirtualPatches)
            {
                _mgr.EvaluateUrl(request);
            }
        }

        public void OnParameterResolved(RequestContext request, string parameterName, IList<string> parameterValues)
        {
            _mgr.EnsureVirtualPatchProgress(request);

            if (_mgr.HasParameterVirtualPatches)
            {
                _mgr.EvaluateParameter(request, parameterName, parameterValues);
            }
        }

        public void OnRequestEnd(RequestContext request, ResponseDefinition response)
        {

        }

        public void OnBodyInputReceived(RequestContext request, BodyParsingInput input)
        {

        }

        public void OnFileUploadResolved(RequestContext context, string fileName)
        {
        }
    }
}
