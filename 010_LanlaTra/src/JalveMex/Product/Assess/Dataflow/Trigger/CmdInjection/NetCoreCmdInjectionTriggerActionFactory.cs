/*
 * Maps a trigger rule to the action that runs when its method is hit. Only the
 * Process.StartCore(ProcessStartInfo) signature gets a handler. That handler is built from the six
 * services injected once in the constructor. Every other signature yields null.
 */
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.EventCapture;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.Dataflow.Trigger;
using LanlaTra.Product.Assess.Dataflow.Trigger.Builders;
using LanlaTra.Product.Assess.Dataflow.Trigger.CmdInjection;
using LanlaTra.Product.Assess.Reporting;

namespace JalveMex.Product.Assess.Dataflow.Trigger.CmdInjection
{
    public class NetCoreCmdInjectionTriggerActionFactory : ICmdInjectionTriggerActionFactory
    {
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

        public IDataflowAction CreateTriggerActionHandler(TriggerRule rule)
        {
            // Matching is an exact ordinal compare on the full signature text, so any difference
            // in spacing or type names falls through to null; a null signature also reaches the
            // null return rather than throwing.
            switch (rule.MethodSignature)
            {
                case "System.Boolean System.Diagnostics.Process.StartCore(System.Diagnostics.ProcessStartInfo)":
                    // A new action is built on each call, while the injected services it receives
                    // are shared by every action this factory creates.
                    return new ProcessStartCoreTriggerAction(
                        rule,
                        _snapshotCreator,
                        _threadDataContainer,
                        _eventIdProvider,
                        _vulnerabilityReporter,
                        _exclusionManager,
                        _vulnerabilityBuilder);
            }

            return null;
        }
    }
}
