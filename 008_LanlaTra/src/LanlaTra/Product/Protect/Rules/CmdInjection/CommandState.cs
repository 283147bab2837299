/*
 * Lists the states a command string can be in: plain command, single quote, double quote, comment
 * or arithmetic, numbered 0 to 4.
 */
namespace LanlaTra.Product.Protect.Rules.CmdInjection
{
    internal enum CommandState
    {
        Command = 0,
        Quote = 1,
        DoubleQuote = 2,
        Comment = 3,
        Arithmetic = 4,
    }
}
