/*
 * Wraps an input-tracing protect rule and returns a rule of the same interface type.
 */
using LanlaTra.Product.Protect.Rules;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public interface IWrappedInputTracingProtectRuleFactory
    {
        IInputTracingProtectRule Create(IInputTracingProtectRule inputTracingProtectRule);
    }
}
