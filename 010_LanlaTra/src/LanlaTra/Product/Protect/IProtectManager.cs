using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Model;
using LanlaTra.Product.Protect.StructuredDataParsing;

namespace LanlaTra.Product.Protect
{
    /// <summary>
    /// Runs Protect over a request: settings, then the request's start, parameters, body, uploads and end.
    /// </summary>
    public interface IProtectManager
    {
        void Initialize(ProtectSettings protectSettings, AppProtectSettings appProtectSettings);

        void Configure(IConfiguration config, ProtectSettings protectSettings, AppProtectSettings appProtectSettings);

        void OnRequestStart(ProtectInfo protectInfo);

        void OnRequestEnd(ProtectInfo protectInfo, ResponseDefinition response);

        void OnParametersResolved(ProtectInfo protectInfo, IEnumerable<(string, IList<string>)> parameters);

        void OnBodyInputsReceived(ProtectInfo protectInfo, IEnumerable<StructuredDataInputPart> inputList);

        void OnFileUploadsResolved(ProtectInfo protectInfo, IList<string> fileNames);

        bool ShouldIgnoreEvent();
    }
}
