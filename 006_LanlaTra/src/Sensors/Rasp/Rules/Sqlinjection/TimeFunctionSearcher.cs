/*
 * Custom searcher "CS-WAITFOR-1" that scores SQL text. It returns 4 for "waitfor" followed by
 * optional block comments or spaces and then "delay", 3 for "sysdatetime" followed by a
 * parenthesised argument, and 0 otherwise.
 */
using System.Text.RegularExpressions;
using LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator;

namespace LanlaTra.Sensors.Rasp.Rules.Sqlinjection
{
    public class TimeFunctionSearcher : CustomSearcher
    {
        private Regex _sysDateTimePattern;
        private Regex _waitForPattern;

        public TimeFunctionSearcher()
          : base("CS-WAITFOR-1")
        {
            _sysDateTimePattern = Builder()
                .Literally("sysdatetime")
                .SomeOrNoBlockCommentsAndSpaces()
                .Literally("(")
                .Anything()
                .Literally(")")
                .Build();

            _waitForPattern = Builder().Literally("waitfor").SomeOrNoBlockCommentsAndSpaces().Literally("delay").SomeOrNoBlockCommentsAndSpaces().Build();
        }

        /// <summary>
        /// The waitfor pattern is tested first, so text containing both constructs scores 4.
        /// </summary>
        public override int ImpactOf(string value)
        {
            if (_waitForPattern.IsMatch(value))
            {
                return 4;
            }

            if (_sysDateTimePattern.IsMatch(value))
            {
                return 3;
            }

            return 0;
        }
    }
}
