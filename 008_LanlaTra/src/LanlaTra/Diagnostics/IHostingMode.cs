/*
 * Contract reporting the current hosting mode as a string.
 */
namespace LanlaTra.Diagnostics
{
    public interface IHostingMode
    {
        string GetHostingMode();
    }
}
