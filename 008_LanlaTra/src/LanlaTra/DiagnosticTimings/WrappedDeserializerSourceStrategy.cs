/*
 * Wraps the deserializer source strategy so each Execute runs inside a step named
 * DeserializerSourceStrategy_Execute from the injected profiler step factory.
 */
using LanlaTra.Assess.DataFlow.Source.Creation.Strategies;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.DiagnosticTimings;

public class WrappedDeserializerSourceStrategy : ISourceStrategy
{
    private readonly IProfilerStepFactory _profilerStepFactory;
    private readonly DeserializerSourceStrategy _deserializerSourceStrategy;

    public WrappedDeserializerSourceStrategy(IProfilerStepFactory profilerStepFactory, DeserializerSourceStrategy deserializerSourceStrategy)
    {
        _profilerStepFactory = profilerStepFactory;
        _deserializerSourceStrategy = deserializerSourceStrategy;
    }

    public void Execute(SourceRule rule, ref DataFlowContext context, object target)
    {
        using (_profilerStepFactory.CreateStepMinTiming($"{nameof(DeserializerSourceStrategy)}_{nameof(Execute)}"))
        {
            // The context is passed on by ref, so any change the inner strategy makes to it
            // reaches this method's caller; the step closes even if the strategy throws.
            _deserializerSourceStrategy.Execute(rule, ref context, target);
        }
    }
}
