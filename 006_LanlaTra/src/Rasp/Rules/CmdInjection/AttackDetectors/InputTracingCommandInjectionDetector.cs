/*
 * Returns the first tracked input whose value appears verbatim in the full command, using an
 * ordinal, case-sensitive Contains. It adds no finding, so a match it reports is serialized with
 * the plain details format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages;
using LanlaTra.Sensors;

namespace LanlaTra.Rasp.Rules.CmdInjection.AttackDetectors
{
    public class InputTracingCommandInjectionDetector : ICommandAttackDetector
    {
        public UserInputDTM FindInjection(RequestContext request, string fullCommand, List<UserInputDTM> inputs,
            List<Finding> findings)
        {
            if (inputs == null || inputs.Count == 0)
            {
                return null;
            }
            
            for (int i = 0; i < inputs.Count; i++)
            {
                var input = inputs[i];

                if (fullCommand.Contains(input.Value))
                {
                    return input;
                }
            }

            return null;
        }
    }
}
