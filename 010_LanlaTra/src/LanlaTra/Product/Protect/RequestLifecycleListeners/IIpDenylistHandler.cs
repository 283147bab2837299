using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Model;

namespace LanlaTra.Product.Protect.RequestLifecycleListeners
{
    /// <summary>
    /// Refuses requests from a denied IP address.
    /// </summary>
    public interface IIpDenylistHandler
    {
        void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings);

        void OnRequestStart(ProtectInfo protectInfo);
    }
}
