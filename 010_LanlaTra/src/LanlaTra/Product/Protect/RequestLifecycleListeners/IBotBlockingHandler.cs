using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Model;

namespace LanlaTra.Product.Protect.RequestLifecycleListeners
{
    /// <summary>
    /// Refuses requests whose user agent is a listed bot.
    /// </summary>
    public interface IBotBlockingHandler
    {
        void ConfigureSearchers(ProtectSearcherSettings searcherSettings);

        void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings);

        void OnRequestStart(ProtectInfo protectInfo);
    }
}
