/*
 * Declares a single call that returns the hosting mode as a string.
 */
namespace LanlaTra.Diagnostics
{

    public interface IHostingMode
    {
        string GetHostingMode();
    }
}
