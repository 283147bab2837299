/*
 * Declares taking an input tracing protect rule and returning another of the same interface, so
 * the result can stand in for it.
 */
using DalteNo.TeamServerMessages.ServerStartup;
using LanlaTra.Product.Protect.MethodEventHandlers;
using LanlaTra.Product.Protect.Rules;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public interface IWrappedInputTracingProtectRuleFactory
    {
        IInputTracingProtectRule Create(IInputTracingProtectRule inputTracingProtectRule);
    }
}
