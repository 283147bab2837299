/*
 * Builds each request's protect context from the client's remote and forwarded addresses. It wraps
 * that context with the injected profiler sensor provider, so every context this factory creates
 * shares one provider.
 */
using LanlaTra.Instrumentation.DiagnosticTimings;

namespace LanlaTra.Product.Protect.Rules
{
    /// <inheritdoc />
    public class ProtectContextFactory : IProtectContextFactory
    {
        private readonly ITelrarioMiniProfilerSensorProvider _telrarioMiniProfilerSensorProvider;

        /// <inheritdoc />
        public ProtectContextFactory(ITelrarioMiniProfilerSensorProvider telrarioMiniProfilerSensorProvider)
        {
            _telrarioMiniProfilerSensorProvider = telrarioMiniProfilerSensorProvider;
        }

        /// <inheritdoc />
        public IProtectContext Create(string remoteIp, string[] forwardedIps) =>
            new WrappedProtectContext(_telrarioMiniProfilerSensorProvider, new ProtectContext(remoteIp, forwardedIps));
    }
}
