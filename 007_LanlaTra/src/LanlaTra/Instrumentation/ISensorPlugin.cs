/*
 * Declares a plugin with a single parameterless Initialize step.
 */
namespace LanlaTra.Instrumentation
{
    public interface ISensorPlugin
    {
        void Initialize();
    }
}
