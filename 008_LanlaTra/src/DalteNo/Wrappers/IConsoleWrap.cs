/*
 * Console abstraction with a single line-writing method.
 */
namespace DalteNo.Wrappers
{
    public interface IConsoleWrap
    {
        void WriteLine(string str);
    }
}
