/*
 * Names five lexical states: plain command, single quote, double quote, comment and arithmetic.
 */
using DalteNo.Utilities;

namespace LanlaTra.Protect.Rules.Cmdinjection.AttackDetectors
{
    internal enum CommandState
    {
        Command,
        Quote,
        DoubleQuote,
        Comment,
        Arithmetic
    }
}
