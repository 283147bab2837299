/*
 * Specializes the signature evaluator for SQL injection by passing the sql-injection key to Init
 * and supplying a threshold-disable property name, five custom searchers and a set of exploit
 * characters.
 */
using System.Collections.Generic;
using DalteNo.Utilities;
using LanlaTra.Plugins.Rasp.Rules.Xss.Evaluator;
using LanlaTra.Sensors.Rasp.Rules.Sqlinjection;

namespace LanlaTra.Plugins.Rasp.Rules.Sqlinjection {
    public class SQLInjectionEvaluator : SignatureEvaluator {

        private static readonly char[] ExploitCharacters = { '\'', '"', '=', '<', ';', '(', '`', '>', ':', '-', '#', '/' };

        public SQLInjectionEvaluator(int threshold) : base(threshold) {
            Init("sql-injection");
        }

        protected override string ThresholdDisabledProperty {
            get {
                return "agent.dotnet.secret.defend_sqlinjection_disablethreshold";
            }
        }

        protected override List<CustomSearcher> BuildCustomSearchers() {
            return new List<CustomSearcher>() {
                new SQLCommentSearcher(),
                new SimpleOrSearcher(),
                new TSQLExecSearcher(),
                new TimeFunctionSearcher(),
                new IfElseDropSearcher()
            };
        }

        /// <summary>
        /// Delegates to StringUtil.ContainsAnyChar with the twelve ExploitCharacters, which include
        /// quotes, comparison signs, parentheses and comment starters.
        /// </summary>
        protected override bool ContainsRequiredExploitCharacters(string value) {
            return StringUtil.ContainsAnyChar(value, ExploitCharacters);
        }
    }
}
