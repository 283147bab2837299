/*
 * Two display calls, one for success and one for failure.
 */
namespace LanlaTra.Utilities
{
    public interface ICatPrinter
    {
        void DisplaySuccess();
        void DisplayFailure();
    }
}
