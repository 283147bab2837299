/*
 * Builds the list of command-injection detectors from configuration. Nothing is added unless
 * protect.enable_rep is true; then each of three flags adds one detector in a fixed order: input
 * tracing, chaining, backdoor. The order matters because the rule stops at the first detector that
 * returns a match.
 */
using System.Collections.Generic;
using DalteNo.CommonConfig;

namespace LanlaTra.Rasp.Rules.CmdInjection.AttackDetectors
{
    public static class AttackDetectorFactory
    {
        public static List<ICommandAttackDetector> Create(Config config)
        {
            // The capacity of 3 is the most detectors this method can add.
            List<ICommandAttackDetector> detectors = new List<ICommandAttackDetector>(3);

            if (config.GetBoolValue("protect.enable_rep"))
            {
                if (config.GetBoolValue("protect.rules.cmd-injection.detect_phased_commands"))
                {
                    detectors.Add(new InputTracingCommandInjectionDetector());
                }

                if (config.GetBoolValue("protect.rules.cmd-injection.detect_chained_commands"))
                {
                    detectors.Add(new CommandChainingDetector());
                }

                if (config.GetBoolValue("protect.rules.cmd-injection.detect_parameter_command_backdoors"))
                {
                    detectors.Add(new CommandBackdoorDetector());
                }
            }

            return detectors;
        }
    }
}
