using System.Collections.Generic;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Sensors;
using LanlaTra.Sensors.BodyParsing;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Product.Shared.BodyParsing;
using LanlaTraNetFramework.Sensors;
using ProtectSearcherSettings = DalteNo.TeamServerMessages.Protect.ProtectSearcherSettings;

namespace LanlaTra.Protect.RequestLifecycleListeners
{
    /// <summary>
    /// A listener told of each stage of a request: its start, parameters, body parts, uploaded files and end.
    /// </summary>
    public interface IListenRequestLifecycle
    {
        void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings);

        void ConfigureSearchers(ProtectSearcherSettings searcherSettings);

        void OnRequestStart(RequestContext request);

        void OnParameterResolved(RequestContext request, string parameterName, IList<string> parameterValues);

        void OnRequestEnd(RequestContext request, ResponseDefinition response);

        void OnBodyInputReceived(RequestContext request, BodyParsingInput input);

        void OnFileUploadResolved(RequestContext context, string fileName);
    }
}
