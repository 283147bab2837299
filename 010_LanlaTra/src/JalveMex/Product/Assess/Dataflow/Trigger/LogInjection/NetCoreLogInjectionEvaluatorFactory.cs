/*
 * Picks the trigger evaluator for a log-injection method signature. The console logger's enqueue
 * call gets an evaluator that keys traces by the log entry's message. Four NLog console and file
 * target writes get one that first checks the target's layout with the NLog filter. Any other
 * signature gets the shared default evaluator.
 */
using LanlaTra;
using LanlaTra.Product.Assess.Dataflow.Trigger;
using LanlaTra.Product.Assess.Dataflow.Trigger.LogInjection;

namespace JalveMex.Product.Assess.Dataflow.Trigger.LogInjection
{
    public class NetCoreLogInjectionEvaluatorFactory : ILogInjectionEvaluatorFactory
    {
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly DefaultTriggerEvaluator _defaultTriggerEvaluator;

        public NetCoreLogInjectionEvaluatorFactory(
            IThreadDataContainer threadDataContainer,
            DefaultTriggerEvaluator defaultTriggerEvaluator)
        {
            _threadDataContainer = threadDataContainer;
            _defaultTriggerEvaluator = defaultTriggerEvaluator;
        }

        public ITriggerEvaluator Create(string methodSignature)
        {
            switch (methodSignature)
            {
                case "void Microsoft.Extensions.Logging.Console.ConsoleLoggerProcessor.EnqueueMessage(Microsoft.Extensions.Logging.Console.LogMessageEntry)":
                    return new DefaultTriggerEvaluator(
                        _threadDataContainer,
                        new DefaultEvaluatorObjectFilter(),
                        new ConsoleLoggerProcessorTraceMapKeyAdapter());
                case "void NLog.Targets.ColoredConsoleTarget.WriteToOutput(NLog.LogEventInfo,System.String)":
                case "void NLog.Targets.ConsoleTarget.WriteBufferToOutput(System.IO.TextWriter,System.Char[],System.Int32)":
                case "void NLog.Targets.ConsoleTarget.WriteLineToOutput(System.IO.TextWriter,System.String)":
                case "void NLog.Targets.FileTarget.ProcessLogEvent(NLog.LogEventInfo,System.String,System.ArraySegment<System.Byte>)":
                    // The four NLog cases share one branch; a new evaluator is built on each call,
                    // unlike the single default instance returned below.
                    return new DefaultTriggerEvaluator(
                        _threadDataContainer,
                        new NLogTargetObjectFilter(),
                        new DefaultTraceMapKeyAdapter());
            }

            return _defaultTriggerEvaluator;
        }
    }
}
