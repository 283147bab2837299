// Stand-in for the interface the native profiler puts into the Azure Functions host: a public copy
// of the host's internal IFunctionInvokerEx, so that the invoker type the agent emits
// (FunctionInvokerFactory) can implement it and take the host's invoker's place.
#if NETCOREAPP
using Microsoft.Azure.WebJobs.Host.Executors;

namespace Telrario
{
    public interface ITelrarioFunctionInvokerEx : IFunctionInvoker
    {
        object CreateInstance(IFunctionInstanceEx functionInstance);
    }
}
#endif
