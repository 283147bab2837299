/*
 * Adds a profiler timing step around the deserializer source strategy. Execute opens a step named
 * DeserializerSourceStrategy_Execute, forwards rule, context and target unchanged, and closes the
 * step when the using block ends, even if the inner call throws.
 */
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Source.Creation.Strategies;

namespace LanlaTra.Instrumentation.DiagnosticTimings
{
    public class WrappedDeserializerSourceStrategy : ISourceStrategy
    {
        private readonly IProfilerStepFactory _profilerStepFactory;
        private readonly DeserializerSourceStrategy _deserializerSourceStrategy;

        public WrappedDeserializerSourceStrategy(IProfilerStepFactory profilerStepFactory, DeserializerSourceStrategy deserializerSourceStrategy)
        {
            _profilerStepFactory = profilerStepFactory;
            _deserializerSourceStrategy = deserializerSourceStrategy;
        }

        public void Execute(SourceRule rule, ref DataflowContext context, object target)
        {
            using (_profilerStepFactory.CreateStepMinTiming("DeserializerSourceStrategy_Execute", true))
            {
                // context is passed by ref, so any change the inner strategy makes to it reaches
                // this method's caller.
                _deserializerSourceStrategy.Execute(rule, ref context, target);
            }
        }
    }
}
