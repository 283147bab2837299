using System.Collections.Generic;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Diagnostics.Features;
using LanlaTra.Model;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.RequestLifecycleListeners;
using LanlaTra.Product.Protect.StructuredDataParsing;

namespace LanlaTra.Diagnostics.Interceptors
{
    /// <summary>
    /// Forwards every call to the inner attack listener and additionally counts resolved file
    /// uploads as an observed upload sink.
    /// </summary>
    public class AgentExplorerAttackListenerDecorator : IAttackListener
    {
        private readonly IAttackListener _inner;
        private readonly AgentExplorerStatistics _statistics;

        public AgentExplorerAttackListenerDecorator(IAttackListener inner, AgentExplorerStatistics statistics)
        {
            _inner = inner;
            _statistics = statistics;
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            _inner.ConfigureSearchers(searcherSettings);
        }

        public void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings)
        {
            _inner.Configure(protectSettings, appSettings);
        }

        public void OnRequestStart(ProtectInfo protectInfo)
        {
            _inner.OnRequestStart(protectInfo);
        }

        public void OnParametersResolved(ProtectInfo protectInfo, IEnumerable<(string name, IList<string> values)> parameters)
        {
            _inner.OnParametersResolved(protectInfo, parameters);
        }

        public void OnBodyInputsReceived(ProtectInfo protectInfo, IEnumerable<StructuredDataInputPart> inputs)
        {
            _inner.OnBodyInputsReceived(protectInfo, inputs);
        }

        /// <summary>
        /// The upload is counted in finally, so the statistics see it even when the inner listener
        /// throws; a request without file names is not counted.
        /// </summary>
        public void OnFileUploadsResolved(ProtectInfo protectInfo, IList<string> fileNames)
        {
            try
            {
                _inner.OnFileUploadsResolved(protectInfo, fileNames);
            }
            finally
            {
                if (fileNames?.Count > 0)
                {
                    _statistics.Protect.SinkObserved(ProtectFeature.SinkType.FileUpload);
                }
            }
        }

        public void OnRequestEnd(ProtectInfo protectInfo, ResponseDefinition response)
        {
            _inner.OnRequestEnd(protectInfo, response);
        }
    }
}
