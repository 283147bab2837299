/*
 * Chooses trigger evaluators for log injection sinks on .NET Core. A call to
 * ConsoleLoggerProcessor.EnqueueMessage gets an evaluator whose key adapter swaps the
 * LogMessageEntry parameter for its message, so the trace map lookup runs against the logged text.
 * The listed NLog target methods get an evaluator gated by NLogTargetObjectFilter that keeps the
 * default key adapter. Any other signature falls back to the injected default evaluator.
 */
using DalteNo.Logs;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using LanlaTra.Product.Assess.DataFlow.Trigger.LogInjection;
using JalveMex.Reflection;
using NLog;

namespace JalveMex.Assess.DataFlow.Trigger.LogInjection
{
    public class ConsoleLoggerProcessorTraceMapKeyAdapter : IEvaluatorTraceMapKeyAdapter
    {
        public object AdaptThis(object thisObject)
        {
            // The instance is returned unchanged and serves as its own trace map key.
            return thisObject;
        }

        public object AdaptParameter(int index, object parameter)
        {
            var entryAccessor = new LogMessageEntryAccessor(parameter);
            // Only index 0 is adapted; any other index, or an entry whose members the accessor
            // cannot bind, yields null after a debug log.
            if (!entryAccessor.IsFullyBound || index != 0)
            {
                Logger.Debug($"The parameter could not be bound - type: '{parameter.GetType()}' - index: '{index}'");
                return null;
            }
            
            // The message replaces the entry as the lookup key, so taint is matched on the logged
            // text.
            return entryAccessor.Message;
        }

        private static readonly ILogger Logger = 
            NLogManager.CreateLogger(nameof(ConsoleLoggerProcessorTraceMapKeyAdapter));
    }
    
    public class NetCoreLogInjectionEvaluatorFactory : ILogInjectionEvaluatorFactory
    {
        private readonly IAssessContext _assessContext;
        private readonly DefaultTriggerEvaluator _defaultTriggerEvaluator;

        public NetCoreLogInjectionEvaluatorFactory(
            IAssessContext assessContext,
            DefaultTriggerEvaluator defaultTriggerEvaluator)
        {
            this._assessContext = assessContext;
            this._defaultTriggerEvaluator = defaultTriggerEvaluator;
        }

        public ITriggerEvaluator Create(string methodSignature)
        {
            if (methodSignature ==
                "void Microsoft.Extensions.Logging.Console.ConsoleLoggerProcessor." +
                "EnqueueMessage(Microsoft.Extensions.Logging.Console.LogMessageEntry)")
            {
                // A new evaluator is built on each call for this signature instead of being
                // shared.
                return new DefaultTriggerEvaluator(
                    _assessContext,
                    new DefaultEvaluatorObjectFilter(),
                    new ConsoleLoggerProcessorTraceMapKeyAdapter());
            }

            if (methodSignature == "void NLog.Targets.ColoredConsoleTarget.WriteToOutput(NLog.LogEventInfo,System.String)"
                || methodSignature == "void NLog.Targets.ConsoleTarget.WriteBufferToOutput(System.IO.TextWriter,System.Char[],System.Int32)"
                || methodSignature == "void NLog.Targets.ConsoleTarget.WriteLineToOutput(System.IO.TextWriter,System.String)"
                || methodSignature == "void NLog.Targets.FileTarget.ProcessLogEvent(NLog.LogEventInfo,System.String,System.ArraySegment" +
                "<System.Byte>)")
            {
                return new DefaultTriggerEvaluator(
                    _assessContext,
                    new NLogTargetObjectFilter(),
                    new DefaultTraceMapKeyAdapter());
            }
            
            // Unmatched signatures all share the one injected evaluator instance.
            return _defaultTriggerEvaluator;
        }
    }
}
