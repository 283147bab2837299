/*
 * Holds one user-specified security control: its type, its API string and its rule names. The tag
 * command and the rule name are derived from the type.
 */
using System.Collections.Generic;
using DalteNo.Policy.Dataflow;

namespace LanlaTra.Instrumentation.Policy.Dataflow
{
    public class ControlRuleEntry
    {
        public ControlType  ControlType { get; init; }
        public string       ControlApi  { get; init; }
        public List<string> Rules       { get; init; }
        public TagCommand   TagCommand  { get; init; }
        public string       RuleName    { get; init; }

        public ControlRuleEntry(ControlType controlType, string controlApi, List<string> rules)
        {
            ControlType = controlType;
            ControlApi = controlApi;
            Rules = rules;

            // Any type other than Validator is treated as a sanitizer for both the command and the
            // rule name. The init setters still let an object initializer override these values.
            TagCommand = ControlType == ControlType.Validator
                             ? TagCommand.CONTROL_VALIDATOR
                             : TagCommand.CONTROL_SANITIZER;
            RuleName = ControlType == ControlType.Validator ? "validator" : "sanitizer";
        }
    }
}
