namespace LanlaTra.Startup
{
    public interface IProfilerPathProvider
    {
        string Profiler32Path { get; }
        string Profiler64Path { get; }
    }
}
