/*
 * Parsing states: plain command, single quote, double quote, comment, arithmetic.
 */
namespace LanlaTra.Rasp.Rules.CmdInjection.AttackDetectors
{
    enum CommandState
    {
        Command,
        Quote,
        DoubleQuote,
        Comment,
        Arithmetic
    }
}
