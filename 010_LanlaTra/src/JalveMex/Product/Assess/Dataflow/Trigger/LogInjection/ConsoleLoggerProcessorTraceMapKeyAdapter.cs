/*
 * Turns a console logger enqueue argument into the value used as the trace-map key. The target
 * object passes through unchanged; only parameter 0 yields a key, the log entry's message.
 */
using DalteNo.Logs;
using LanlaTra.Product.Assess.Dataflow.Trigger;
using JalveMex.Reflection;

namespace JalveMex.Product.Assess.Dataflow.Trigger.LogInjection
{
    public class ConsoleLoggerProcessorTraceMapKeyAdapter : IEvaluatorTraceMapKeyAdapter
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(ConsoleLoggerProcessorTraceMapKeyAdapter));

        public object AdaptThis(object thisObject)
        {
            return thisObject;
        }

        public object AdaptParameter(int index, object parameter)
        {
            var logMessageEntry = new LogMessageEntryAccessor(parameter);

            // Any index other than 0, or an entry the accessor cannot fully bind, is logged at
            // debug level and gives null instead of a key.
            if (!logMessageEntry.IsFullyBound || !(index == 0))
            {
                // log and skip this parameter
                Logger.Debug(string.Format("The parameter could not be bound - type: '{0}' - index: '{1}'",
                    parameter.GetType(),
                    index));
                return null;
            }

            return logMessageEntry.Message;
        }
    }
}
