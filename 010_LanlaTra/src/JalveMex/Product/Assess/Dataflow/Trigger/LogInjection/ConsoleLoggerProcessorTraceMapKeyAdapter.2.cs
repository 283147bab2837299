/*
 * Turns the arguments of an instrumented console logger call into keys for trace lookup. The
 * target object passes through unchanged, and the first parameter is reduced to the message text
 * of its log entry.
 */
using JalveMex.Reflection;
using LanlaTra.Product.Assess.DataFlow.Trigger;

namespace JalveMex.Product.Assess.DataFlow.Trigger.LogInjection
{
    public class ConsoleLoggerProcessorTraceMapKeyAdapter: IEvaluatorTraceMapKeyAdapter
    {
        private static readonly NLog.ILogger Logger = Common.Logs.NLogManager.CreateLogger(nameof(ConsoleLoggerProcessorTraceMapKeyAdapter));
        
        public object AdaptThis(object thisObject) => thisObject;

        public object AdaptParameter(int index, object parameter)
        {
            var logMessageEntryAccessor = new LogMessageEntryAccessor(parameter);
            // An unbound entry or any index other than 0 yields null instead of a message.
            if(!logMessageEntryAccessor.IsFullyBound || index != 0)
            {
                Logger.Debug(string.Format("The parameter could not be bound - type: '{0}' - index: '{1}'",
                    parameter.GetType(), index));
                return null;
            }
            return logMessageEntryAccessor.Message;
        }
    }
}
