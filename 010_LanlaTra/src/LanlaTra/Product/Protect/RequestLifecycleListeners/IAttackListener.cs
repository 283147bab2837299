using System.Collections.Generic;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Model;
using LanlaTra.Product.Protect.StructuredDataParsing;

namespace LanlaTra.Product.Protect.RequestLifecycleListeners
{
    /// <summary>
    /// Runs the enabled input tracing and request listening rules over a request.
    /// </summary>
    public interface IAttackListener
    {
        void ConfigureSearchers(ProtectSearcherSettings searcherSettings);

        void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings);

        void OnRequestStart(ProtectInfo protectInfo);

        void OnParametersResolved(ProtectInfo protectInfo, IEnumerable<(string name, IList<string> values)> parameters);

        void OnBodyInputsReceived(ProtectInfo protectInfo, IEnumerable<StructuredDataInputPart> inputs);

        void OnFileUploadsResolved(ProtectInfo protectInfo, IList<string> fileNames);

        void OnRequestEnd(ProtectInfo protectInfo, ResponseDefinition response);
    }
}
