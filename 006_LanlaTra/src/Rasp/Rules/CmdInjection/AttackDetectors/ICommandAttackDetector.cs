/*
 * Contract for detectors that search a full command string for one of the given request inputs,
 * receiving a findings list alongside.
 */
using DalteNo.TeamServerMessages;
using LanlaTra.Sensors;
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Details;

namespace LanlaTra.Rasp.Rules.CmdInjection.AttackDetectors
{
    public interface ICommandAttackDetector
    {
        UserInputDTM FindInjection(RequestContext request, string fullCommand, List<UserInputDTM> inputs, List<Finding> findings);
    }
}
