using System.Collections.Generic;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Model;

namespace LanlaTra.Product.Protect.RequestLifecycleListeners
{
    /// <summary>
    /// Matches requests and their parameters against the virtual patches.
    /// </summary>
    public interface IVirtualPatchHandler
    {
        void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings);

        void OnRequestStart(ProtectInfo protectInfo);

        void OnParameterResolved(ProtectInfo protectInfo, string parameterName, IList<string> parameterValues);
    }
}
