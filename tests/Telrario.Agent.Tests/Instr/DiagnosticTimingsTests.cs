using LanlaTra.Instrumentation.DiagnosticTimings;
using Xunit;

namespace LanlaTra.Instrumentation.Tests.Instr
{
    public class DiagnosticTimingsTests
    {
        [Fact]
        public void Sensor_overhead_adds_module_and_middleware_time()
        {
            var profiler = new TelrarioMiniProfiler("test", TelrarioMiniProfiler.DefaultOptions);
            var module = profiler.Step("PipelineHttpModule_BeginRequest");
            module.Stop();
            var middleware = profiler.Step("TelrarioMiddleware_Invoke");
            var userCode = profiler.Step("User Code GET /");
            userCode.Stop();
            middleware.Stop();
            module.DurationMilliseconds = 1.0m;
            middleware.DurationMilliseconds = 10.0m;
            userCode.DurationMilliseconds = 7.0m;

            Assert.Equal(4.0m, profiler.GetSensorOverheadFromTimings());
        }
    }
}
