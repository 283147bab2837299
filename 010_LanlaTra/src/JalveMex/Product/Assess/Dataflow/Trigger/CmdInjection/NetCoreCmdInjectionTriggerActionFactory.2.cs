/*
 * Maps a command-injection trigger rule to the action that handles it, keyed on the exact method
 * signature of the instrumented call. The six dependencies are stored once at construction and
 * handed unchanged to each action this factory creates. Process.StartCore(ProcessStartInfo) is the
 * only signature that yields an action; any other rule gets null.
 */
using System;
using JalveMex.Reflection;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Reporting;
using LanlaTra.Product.Assess.DataFlow.Trigger.Builders;
using LanlaTra.Product.Assess.DataFlow.Trigger.CmdInjection;
using LanlaTra.Product.Assess.DataFlow.Trigger;

namespace JalveMex.Product.Assess.DataFlow.Trigger.CmdInjection
{
    /// <summary>
    /// An implementation of ICmdInjectionTriggerActionFactory that creates NetCore-specific actions
    /// </summary>
    public class NetCoreCmdInjectionTriggerActionFactory: ICmdInjectionTriggerActionFactory
    {
        /// <summary>
        /// These collaborators are not used here directly; they are held only so every created
        /// action receives the same shared instances.
        /// </summary>
        private readonly ISnapshotCreator _snapshotCreator;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IEventIdProvider _eventIdProvider;
        private readonly IVulnerabilityReporter _vulnerabilityReporter;
        private readonly IVulnerabilityExclusionManager _exclusionManager;
        private readonly IVulnerabilityBuilder _vulnerabilityBuilder;

        public NetCoreCmdInjectionTriggerActionFactory(
            ISnapshotCreator snapshotCreator, 
            IThreadDataContainer threadDataContainer,
            IEventIdProvider eventIdProvider,
            IVulnerabilityReporter vulnerabilityReporter,
            IVulnerabilityExclusionManager exclusionManager,
            IVulnerabilityBuilder vulnerabilityBuilder)
        {
            _snapshotCreator = snapshotCreator;
            _threadDataContainer = threadDataContainer;
            _eventIdProvider = eventIdProvider;
            _vulnerabilityReporter = vulnerabilityReporter;
            _exclusionManager = exclusionManager;
            _vulnerabilityBuilder = vulnerabilityBuilder;
        }

        /// <summary>
        /// Create the IDataFlowAction for this rule
        /// </summary>
        public IDataFlowAction CreateTriggerActionHandler(TriggerRule rule)
        {
            // The switch compares the full signature string ordinally and case-sensitively, so the
            // text must match the rule's signature character for character, including spacing and
            // namespaces.
            switch (rule.MethodSignature)
            {
                case "System.Boolean System.Diagnostics.Process.StartCore(System.Diagnostics.ProcessStartInfo)":
                    // A new action is built on each call, so two calls with the same rule give two
                    // distinct action objects that share the same dependencies.
                    return new ProcessStartCoreTriggerAction(rule, _snapshotCreator, _threadDataContainer, _eventIdProvider, 
                        _vulnerabilityReporter, _exclusionManager, _vulnerabilityBuilder);
                default:
                    // Callers must handle null, which is the result for any signature not listed
                    // above.
                    return null;
            }
        }
    }
}
