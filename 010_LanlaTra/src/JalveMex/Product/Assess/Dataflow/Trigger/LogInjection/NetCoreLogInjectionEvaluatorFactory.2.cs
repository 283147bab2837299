/*
 * Chooses a trigger evaluator for log-injection rules by exact method signature. The Microsoft
 * console logger entry point gets an adapter that reads the message out of its log entry. The
 * listed NLog target methods get a filter, so a call is only checked when the target's layout
 * contains a renderer not made safe against injection. Each of these matched cases builds a fresh
 * evaluator on every call. Any other signature receives the single injected default evaluator.
 */
using LanlaTra;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using LanlaTra.Product.Assess.DataFlow.Trigger.LogInjection;

namespace JalveMex.Product.Assess.DataFlow.Trigger.LogInjection
{
    public class NetCoreLogInjectionEvaluatorFactory: ILogInjectionEvaluatorFactory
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
                // Microsoft.Extensions.Logging.Console.ConsoleLoggerProcessor.EnqueueMessage(LogMessageEntry message)
                case "void Microsoft.Extensions.Logging.Console.ConsoleLoggerProcessor.EnqueueMessage(Microsoft.Extensions.Logging.Console.LogMessageEntry)":
                    // The default object filter is paired with an adapter that replaces the first
                    // argument with its message text, so taint is looked up on the message rather
                    // than on the entry object.
                    return new DefaultTriggerEvaluator(_threadDataContainer, 
                        new DefaultEvaluatorObjectFilter(), new ConsoleLoggerProcessorTraceMapKeyAdapter());
                // NLog.Targets.ColoredConsoleTarget.WriteToOutput(LogEventInfo logEvent, string message)
                case "void NLog.Targets.ColoredConsoleTarget.WriteToOutput(NLog.LogEventInfo,System.String)":
                // NLog.Targets.ConsoleTarget.WriteBufferToOutput(TextWriter consoleStream, char[] charBuffer, int charCount)
                case "void NLog.Targets.ConsoleTarget.WriteBufferToOutput(System.IO.TextWriter,System.Char[],System.Int32)":
                // NLog.Targets.ConsoleTarget.WriteLineToOutput(TextWriter consoleStream, string message)
                case "void NLog.Targets.ConsoleTarget.WriteLineToOutput(System.IO.TextWriter,System.String)":
                // NLog.Targets.FileTarget.ProcessLogEvent(LogEventInfo logEvent, string logEventText, ArraySegment<byte> bytesToWrite)
                case "void NLog.Targets.FileTarget.ProcessLogEvent(NLog.LogEventInfo,System.String,System.ArraySegment<System.Byte>)":
                    // The four NLog cases above fall through to this one construction. The target
                    // filter decides which targets to inspect, while trace keys use the default
                    // adapter.
                    return new DefaultTriggerEvaluator(_threadDataContainer, 
                        new NLogTargetObjectFilter(), new DefaultTraceMapKeyAdapter());
                default:
                    // This instance is shared across all unmatched signatures rather than created
                    // per call.
                    return _defaultTriggerEvaluator;
            }
        }
    }
}
