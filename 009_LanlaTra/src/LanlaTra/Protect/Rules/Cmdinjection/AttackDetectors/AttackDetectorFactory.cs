/*
 * Chooses which command-injection detectors run from configuration and returns them with the
 * backdoor detector first. The list is empty when neither detector is switched on.
 */
using System.Collections.Generic;
using DalteNo.CommonConfig;
using LanlaTra.Rasp.Rules.CmdInjection.AttackDetectors;

namespace LanlaTra.Protect.Rules.Cmdinjection.AttackDetectors
{
    public static class AttackDetectorFactory
    {
        public static List<ICommandAttackDetector> Create(IConfig config)
        {
            var detectors = new List<ICommandAttackDetector>(3);
            bool detectionEnabled = config.GetBoolValue(@"protect.enable_rep");
            // The backdoor detector needs both this switch and its own rule flag, while the input
            // tracing detector below depends only on its own flag.
            if (detectionEnabled)
            {
                if (config.GetBoolValue(@"protect.rules.cmd-injection.detect_parameter_command_backdoors"))
                {
                    detectors.Add(new CommandBackdoorDetector());
                }
            }

            if (config.GetBoolValue(@"protect.rules.cmd-injection.detect_phased_commands"))
            {
                detectors.Add(new InputTracingCommandInjectionDetector());
            }

            return detectors;
        }
    }
}
