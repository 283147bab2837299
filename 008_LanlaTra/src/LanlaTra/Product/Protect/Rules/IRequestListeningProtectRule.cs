/*
 * Declares a configurable rule with a hook at request start and one at request end, where the end
 * hook also receives the response.
 */
using LanlaTra.Model;

namespace LanlaTra.Product.Protect.Rules
{
    public interface IRequestListeningProtectRule : IConfigurableProtectRule
    {
        void OnRequestStart(ProtectInfo protectInfo);
        void OnRequestEnd(ProtectInfo protectInfo, ResponseDefinition response);
    }
}
