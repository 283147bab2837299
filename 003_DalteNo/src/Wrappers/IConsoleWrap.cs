/*
 * Writes a single line of text through an injectable console abstraction.
 */
namespace DalteNo.Wrappers
{
    public interface IConsoleWrap
    {
        void WriteLine(string str);
    }
}
