/*
 * Flags command injection when a user input appears verbatim inside the executed command.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using LanlaTra.Sensors;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Rasp.Rules.CmdInjection.AttackDetectors;
using LanlaTraNetFramework.Sensors;

namespace LanlaTra.Protect.Rules.Cmdinjection.AttackDetectors
{
    public class InputTracingCommandInjectionDetector : ICommandAttackDetector
    {
        public UserInputDTM FindInjection(RequestContext request, string fullCommand, List<UserInputDTM> inputs, List<Finding> findings)
        {
            for (int i = 0; i < inputs.Count; i++)
            {
                UserInputDTM match = inputs[i];
                // This is an ordinal, case-sensitive substring test, and the first matching input
                // in list order is returned. The request and findings are left untouched. For
                // example, an input value "a.txt" matches the command "type a.txt".
                if (fullCommand.Contains(match.Value))
                {
                    return match;
                }
            }
            return null;
        }
    }
}
