using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Model;
using DalteNo.SensorsMessages;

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
    }
}
